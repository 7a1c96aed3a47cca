namespace ObsaVio.DeviceViewModel
{
    /// <summary>
    /// A message for the shell to show as information.
    /// </summary>
    public class InformationViewModel
    {
        public InformationViewModel(string title, string message)
        {
            Title = title;
            Message = message;
        }

        public string Title { get; private set; }

        public string Message { get; private set; }
    }
}
