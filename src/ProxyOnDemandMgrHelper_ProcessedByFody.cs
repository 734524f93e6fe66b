/// <summary>
/// Holds two internal constant version strings, named FodyVersion and Costura.
/// </summary>
internal class ProxyOnDemandMgrHelper_ProcessedByFody
{
    internal const string FodyVersion = "6.6.4.0";

    internal const string Costura = "5.7.0";
}
