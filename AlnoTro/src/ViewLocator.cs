using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using AlnoTro.Sections.Autosomal;
using AlnoTro.Sections.Autosomal.Reports;
using AlnoTro.Sections.Common;
using AlnoTro.ViewModels.Gather;
using AlnoTro.ViewModels.Kits.Matches;
using AlnoTro.ViewModels.People;
using AlnoTro.Views.Gather;
using AlnoTro.Views.Kits.Matches;
using AlnoTro.Views.People;

namespace AlnoTro;

/// <summary>
/// The view for each view model the program shows as a page or in a dialog. The router and the
/// dialogs hand over view models; this finds the control that shows one.
/// </summary>
public class ViewLocator : IDataTemplate
{
    private static readonly Dictionary<Type, Func<Control>> Views = new()
    {
        [typeof(BrowserPageViewModel)] = () => new BrowserPage(),
        [typeof(MatchesViewModel)] = () => new MatchesView(),
        [typeof(KitListViewModel)] = () => new KitListView(),
        [typeof(KSMatchSearchViewModel)] = () => new KSMatchSearchPage(),
        [typeof(CommonAncestorsViewModel)] = () => new CommonAncestorsPage(),
        [typeof(CommonAncestorsTreeViewModel)] = () => new CommonAncestorsTreePage(),
        [typeof(CompareMatchTreesViewModel)] = () => new CompareMatchTreesPage(),
        [typeof(MyTreesViewModel)] = () => new MyTreesPage(),
        [typeof(RunReportsViewModel)] = () => new RunReportsView(),
    };

    public bool Match(object data) => data != null && Views.ContainsKey(data.GetType());

    public Control Build(object param) => Views[param.GetType()]();
}
