// The page's side of the host: every message either way is a JSON string.
const webview = window.chrome.webview;
const send = (m) => webview.postMessage(JSON.stringify(m));
const $ = (id) => document.getElementById(id);

// Listen first, so nothing the host holds until "ready" is missed.
webview.addEventListener("message", (e) => {
  const m = JSON.parse(e.data);
  switch (m.t) {
    case "host":
      $("bar").hidden = !m.chrome;
      $("webview").textContent = m.webview ?? "not installed";
      break;
    case "max":
      $("max").textContent = m.on ? "\u2750" : "\u25A1";
      $("max").title = m.on ? "Restore" : "Maximise";
      break;
    case "picked":
      $("paths").replaceChildren(...m.paths.map((p) => Object.assign(document.createElement("li"), { textContent: p })));
      break;
    case "devices":
      $("devices").hidden = false;
      $("devices").textContent = "A device was plugged in or unplugged at " + new Date().toLocaleTimeString() + ".";
      // The host flashes the taskbar button only while the window is in the background.
      send({ t: "attention", title: "Uncharted", text: $("devices").textContent });
      break;
  }
});

for (const t of ["min", "max", "close"]) $(t).addEventListener("click", () => send({ t }));
$("pick-file").addEventListener("click", () => send({ t: "pick-file", title: "Choose a file", filterName: "All files", pattern: "*.*" }));
$("pick-folder").addEventListener("click", () => send({ t: "pick-folder", title: "Choose a folder" }));

// Without preventDefault a dropped file would be opened as a navigation.
document.addEventListener("dragover", (e) => e.preventDefault());
document.addEventListener("drop", (e) => {
  e.preventDefault();
  if (!e.dataTransfer.files.length) return;
  webview.postMessageWithAdditionalObjects(JSON.stringify({ t: "drop" }), e.dataTransfer.files);
  send({ t: "activate" });   // files dragged from another window: bring this one to the front
});

send({ t: "ready" });
