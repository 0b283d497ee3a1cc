// Stand-in for tgopencvplugin's ball tracker (see CameraTracker).
namespace tgopencvplugin
{
    public class BallTracker : CameraTracker
    {
    }
}
