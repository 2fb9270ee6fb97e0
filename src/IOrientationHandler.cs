namespace MeltaNor
{
    /// <summary>
    /// Implemented by the platform head: locks the screen orientation.
    /// </summary>
    public interface IOrientationHandler
    {
        void ForcePortrait();
        void ForceLandscape();
    }
}
