/*
 * An Avalonia data template that matches any TModel instance. For each match it builds a new
 * TextPropertyView whose Viewer text is bound two-way to a path taken from the getter expression.
 */
using System;
using System.Linq.Expressions;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using AlnoTro.Utilities;
using ReactiveUI;

namespace AlnoTro.Views.DataGrid;

public class TextTemplateFactory<TModel, TValue> : IDataTemplate
    where TModel : class
{
    private readonly Expression<Func<TModel, TValue>> getter;

    public TextTemplateFactory(Expression<Func<TModel, TValue>> getter, bool _writable = false)
    {
        this.getter = getter;
    }

    public Control Build(object data)
    {
        // Null data yields no control.
        if (data == null)
            return null;

        // The expression is turned into a path string for the Binding constructor.
        var getMethod = HelperExtensions.GetBindingExpression(getter);
        var binding = new Binding(getMethod, BindingMode.TwoWay);

        var control = new TextPropertyView();
        control.Viewer.Bind(TextBlock.TextProperty, binding);

        return control;
    }

    public bool Match(object data)
    {
        return data is TModel;
    }
}
