/*
 * Describes one node of a project tree, linked to its parent through ParentId and expanded by
 * default.
 */
#nullable enable
using BrireTo.SDK.LorvaDex.Interface;
using System;

namespace BrireTo.SDK.LorvaDex.Core;

[Serializable]
public class ProjectEntry : IHasId
{
    public int Id { get; set; }
    public int ParentId { get; set; }
    public string Name { get; set; }
    public bool IsExpanded { get; set; } = true;
}
