namespace MeltaNor
{
    /// <summary>
    /// Implemented by the platform head: shows a short message.
    /// </summary>
    public interface IGetToast
    {
        void GetToast(string message, string title);
    }
}
