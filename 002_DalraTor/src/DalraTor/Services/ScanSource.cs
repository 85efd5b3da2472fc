/*
 * Two source options, Flatbed and Feeder, with fixed values 0 and 1.
 */
namespace DalraTor.Services;

public enum ScanSource
{
    Flatbed = 0,
    Feeder = 1,
}
