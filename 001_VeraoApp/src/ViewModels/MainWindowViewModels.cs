namespace Verao.App.ViewModels;

/// <summary>
/// Uma secção do NavRail: o título e o conteúdo que a vista mostra.
/// </summary>
public sealed class NavSection
{
    /// <summary>
    /// Shown as the section's label in the NavRail.
    /// </summary>
    public required string Title { get; init; }
    /// <summary>
    /// The view the section displays when selected.
    /// </summary>
    public required ViewModelBase Conteudo { get; init; }
}

/// <summary>Content for an example section that has not been built yet.</summary>
public sealed class PlaceholderViewModel : ViewModelBase
{
    public required string Titulo { get; init; }
    public required string Subtitulo { get; init; }
    /// <summary>
    /// Lines listed as planned content for the section.
    /// </summary>
    public required string[] Previsto { get; init; }
}
