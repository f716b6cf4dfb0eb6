/*
 * Declares contracts for generating from expression-builder state and for taking bytes at an
 * offset with a bool result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;

using System.Windows.Resources;

namespace SLPatcher
{
    public interface Visualizer {
        void Generate(ExpressionBuilderState state);
    }

    public interface OscRecipient {
        bool Receive(byte[] array, int offset);
    }

}
