/*
 * Message box enums: which button set it shows, which result it returns (None included), and which
 * kind of message it presents.
 */
using System.Windows;
using System.Windows.Controls;
using ModernWpf;
using ModernWpf.Controls;

namespace QuestCastingTool.Windows
{
    public enum ModernMessageBoxButton
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }

    public enum ModernMessageBoxResult
    {
        None,
        OK,
        Cancel,
        Yes,
        No
    }

    public enum ModernMessageBoxType
    {
        Information,
        Success,
        Warning,
        Error,
        Question
    }
}
