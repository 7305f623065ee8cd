/*
 * Wraps a browser processor model for display, exposing its name and the model itself, with no
 * state of its own.
 */
namespace AlnoTro.ViewModels.Gather;

public class BrowserProcessorViewModel : ViewModelBase
{
    private readonly DNAParse.Gather.IBrowserProcessor _model;

    public BrowserProcessorViewModel(DNAParse.Gather.IBrowserProcessor model)
    {
        _model = model;
    }

    public string Name => _model.Name;
    public DNAParse.Gather.IBrowserProcessor Model => _model;
}
