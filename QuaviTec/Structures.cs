namespace QuaviTec;

/// <summary>
/// The launcher reads the same tables as the module: its nested types are the module's.
/// </summary>
public class Structures : SyvaRel.Structures
{
}
