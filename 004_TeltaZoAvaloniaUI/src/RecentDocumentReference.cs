/*
 * Value-equal record pairing a display name with a document location URI.
 */
namespace Teltazo.AvaloniaUI;

public sealed record RecentDocumentReference(string Name, Uri Location) : IDocumentReference;
