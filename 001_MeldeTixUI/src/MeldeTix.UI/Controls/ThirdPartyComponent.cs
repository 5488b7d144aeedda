namespace MeldeTix.UI.Controls;

/// <summary>One open-source component the app ships with, as <see cref="ThirdPartyCatalog"/> lists it.</summary>
public record ThirdPartyComponent(string Name, string Version, string License, string Url);
