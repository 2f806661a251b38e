/*
 * Declares a loaded model document: its header, metadata entries with their raw bytes, models
 * keyed by string, and a node tree searchable by name, path or predicate, with a check for unsaved
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

interface IModelDocument
{
    Model GetModel(uint index);
    Node FindNode(string name);
    Node FindNodeByPath(string path);
    int RemoveChildren(Node parent, string name);
    int IndexOfNode(string name);
    Node FindFirstNode(Func<Node, bool> predicate);
    void RemoveNode(string name);
    bool IsModified();
    /// <summary>
    /// The key is marked as not for translation, so it acts as a fixed identifier rather than
    /// display text.
    /// </summary>
    void SetValue([Localizable(false)] string key, string value);
    ModelHeader Header { get; }
    Dictionary<string, Metadata> Entries { get; }
    Dictionary<string, byte[]> EntryData { get; }
    Dictionary<string, Model> Models { get; }
    Node Root { get; }
}
