using System;
using System.Linq;
using System.Linq.Expressions;

namespace AlnoTro.Utilities;

public static class HelperExtensions
{
	/// <summary>
	/// Turns x =&gt; x.A.B into "A.B" for use as a binding path.
	/// </summary>
	public static string GetBindingExpression<T, TProperty>(Expression<Func<T, TProperty>> propertyExpression)
	{
		var memberNames = GetMemberNames(propertyExpression.Body);
 		var expression = string.Join(".", memberNames);
		return expression;		
	}

    /// <summary>
    /// Recurses from the outermost member inward, so names come out root first. Boxing Convert
    /// nodes are unwrapped, and anything else yields no names.
    /// </summary>
    private static string[] GetMemberNames(Expression expression)
    {
        if (expression is MemberExpression memberExpression)
            return (memberExpression.Expression != null ? GetMemberNames(memberExpression.Expression) : Array.Empty<string>())
				.Concat(new[] { memberExpression.Member.Name }).ToArray();

        if (expression is UnaryExpression unaryExpression)
        {
            if (unaryExpression.NodeType == ExpressionType.Convert)
                return GetMemberNames(unaryExpression.Operand);
        }

        return Array.Empty<string>();
    }
}
