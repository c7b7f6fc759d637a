/*
 * Names a file type filter by display text and its extension list.
 */
namespace Teltazo.AvaloniaUI;

public sealed record CommonFileDialogFilter(string DisplayName, string Extensions);
