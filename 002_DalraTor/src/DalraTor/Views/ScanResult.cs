/*
 * An immutable record of a path, a page count and a Recognise flag, compared by value.
 */
namespace DalraTor.Views;

public sealed record ScanResult(string Path, int Pages, bool Recognise);
