/*
 * Three options, Colour, Grey and BlackAndWhite, fixed at values 0, 1 and 2.
 */
namespace DalraTor.Services;

public enum ScanColour
{
    Colour = 0,
    Grey = 1,
    BlackAndWhite = 2,
}
