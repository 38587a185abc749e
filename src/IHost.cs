using System;

namespace Uncharted.Launcher.Host {

/// <summary>
/// Contract for the desktop window that hosts the launcher's web interface and exchanges messages
/// with it.
/// </summary>
public interface IHost {
	void Run();
	void Post(string json);
	void Invoke(Action a);
	event Action<string, string[]> Message;
	void Minimize(); void ToggleMaximize(); void Close(); void Activate(); void Attention(string title, string text);
	string? PickFile(string title, string filterName, string pattern);   // null = the dialog was cancelled
	string? PickFolder(string title);   // null = the dialog was cancelled
	bool CustomChrome { get; }   // true = the UI may draw its own title bar
	string Origin { get; }
}

}
