/// <summary>
/// Contract that reports messages and exports a named, sized item from a buffered binary reader
/// into a byte array.
/// </summary>
interface IExporter
{
    void Report(string message);
    byte[] Export(string name, BufferedBinaryReader reader, int size);
}
