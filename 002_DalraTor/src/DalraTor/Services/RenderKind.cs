/*
 * Enumerates three render kinds, Page, Thumbnail and Text, with fixed values 0 to 2.
 */
namespace DalraTor.Services;

public enum RenderKind
{
    Page = 0,
    Thumbnail = 1,
    Text = 2,
}
