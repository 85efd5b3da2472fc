/*
 * Immutable help content: each topic holds identifying text and an ordered array of typed body
 * blocks.
 */
namespace DalraTor.Help;

public sealed record Steps(params string[] Items) : HelpBlock;
public sealed record Bullets(params string[] Items) : HelpBlock;
public sealed record Note(string Text) : HelpBlock;
public sealed record KeyTable(params string[] Rows) : HelpBlock;

/// <summary>
/// Record equality compares Body by array reference, not by the blocks it holds.
/// </summary>
public sealed record HelpTopic(string Id, string Title, string Summary, string Keywords, HelpBlock[] Body);
