// Stand-in for the tgplugins assembly: the contract of a position tracker plug-in, which can't be had here.
namespace tgplugins
{
    public interface PositionTrackerPlugin
    {
        float[] getCurrentPosition(bool update);

        void stop();
    }
}
