#pragma warning disable 1591

namespace DalraTor.DalraTor_XamlTypeInfo
{
    internal delegate object Activator();

}
#pragma warning restore 1591
