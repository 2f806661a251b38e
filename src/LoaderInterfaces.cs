/*
 * Declares contracts for progress messages, for loading model documents from a file, stream or
 * byte array, for registering named stream openers, and for reading or skipping models and nodes.
 */
using System;
using System.IO;

interface IProgressSink
{
    void Report(string message);
}

interface IModelLoader
{
    IModelDocument LoadFile(string filename, IExporter exporter, IImporter importer, IProgressSink progress);
    IModelDocument LoadStream(Stream stream, IExporter exporter, IImporter importer, IProgressSink progress);
    /// <summary>
    /// Unlike the file and stream loaders, this takes no importer and no progress sink.
    /// </summary>
    IModelDocument LoadBytes(byte[] data, IExporter exporter);
    IModelDocument CreateEmpty();
}

interface IStreamRegistry
{
    void RegisterOpener(string name, Func<int, Stream> opener);
}

interface IModelView
{
    void SkipModel();
    Model ReadModel();
    Node ReadNodeWithoutGeometry();
    Node ReadNode();
}
