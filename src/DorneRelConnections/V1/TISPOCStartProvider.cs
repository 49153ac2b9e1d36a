namespace DorneRelConnections.V1
{
    /// <summary>
    /// Connection interface through which a start part hands the chart its start value ("[[{{-" when nothing is chosen).
    /// </summary>
    public interface TISPOCStartProvider
    {
        string StartValue { get; }
    }
}
