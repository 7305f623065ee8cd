/*
 * Read-only row wrapper that exposes a KSTree record's fields for grid binding; each property
 * reads the wrapped record each time it is accessed.
 */
using DatabaseCore;

namespace AlnoTro.ViewModels.Kits
{
    public class KSTreeViewModel : ViewModelBase
    {
        private readonly KSTree _model;

        public KSTreeViewModel(KSTree model) : base()
        {
            _model = model;
        }

        public string MatchName => _model.MatchName;

        public string TreeName => _model.TreeName;

        public string TreeLink => _model.TreeLink;

        public string MatchLink => _model.MatchLink;

        public decimal Cm => _model.cM;

        public string NodeCount => _model.NodeCount;
    }
}
