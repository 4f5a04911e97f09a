/*
 * Declares an empty Resource class whose members come only from ResourceConstant.
 */
namespace EvreTec
{
    public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
    {
    }
}
