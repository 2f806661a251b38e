/// <summary>
/// Contract that reports messages and builds a Model from a buffered binary reader.
/// </summary>
interface IImporter
{
    void Report(string message);
    Model Import(BufferedBinaryReader reader);
}
