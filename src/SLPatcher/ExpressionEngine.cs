/*
 * Names the two contexts an expression can be built for, and the contract that turns builder state
 * into expression text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;

using System.Windows.Resources;




namespace SLPatcher
{
    public enum ExpressionBuildContext {
        Evaluate,
        Reactive
    }

    public interface ExpressionBuilder {
        string BuildExpression(ExpressionBuilderState state, ExpressionBuilder from = null);
    }
}
