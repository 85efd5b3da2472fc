/*
 * Block types for help content: headings and paragraphs of text.
 */
namespace DalraTor.Help;

public abstract record HelpBlock;
public sealed record Heading(string Text) : HelpBlock;
public sealed record Para(string Text) : HelpBlock;
