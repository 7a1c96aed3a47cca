namespace ObsaVio.DeviceViewModel
{
    /// <summary>
    /// A message for the shell to show as an error.
    /// </summary>
    public class ErrorViewModel
    {
        public ErrorViewModel(string title, string message)
        {
            Title = title;
            Message = message;
        }

        public string Title { get; private set; }

        public string Message { get; private set; }
    }
}
