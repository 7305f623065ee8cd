/*
 * A view-model item pairing a data string with a selection flag.
 */
namespace AlnoTro.ViewModels
{
    public class SelectableData : ViewModelBase
    {
        public string Data { get; set; }
        public bool Selected { get; set; }
    }
}
