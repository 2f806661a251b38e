using System;
using System.ComponentModel;

interface IModelDocument
{
    /// <summary>
    /// Index type is unsigned, so negative indices cannot be passed.
    /// </summary>
    Model GetModel(uint index);
    Node FindNode(string name);
    Node FindNodeByPath(string path);
    int IndexOfChild(Node parent, string name);
    int IndexOfNode(string name);
    Node FindFirstNode(Func<Node, bool> predicate);
    void RemoveNode(string name);
    bool IsModified();
    void SetValue([Localizable(false)] string key, string value);
}
