// Stand-in for the class that the Android build generates from the app's resources.
namespace _Microsoft.Android.Resource.Designer
{
    public class ResourceConstant
    {
    }
}
