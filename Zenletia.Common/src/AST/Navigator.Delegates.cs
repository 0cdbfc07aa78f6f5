/*
 * Callback contracts for walking a tree with Navigator<TData>, layered so each level adds hooks.
 * The first level covers entering and leaving compounds, the next adds atoms, then comments. The
 * last level adds sequences, atom entries and slots. The navigator and its entry are passed by
 * ref, so a callback updates the walk's state in place instead of changing a copy.
 */
namespace Zenletia.Common.AST;

using Zenletia.Common.Tools;
using System;

internal interface INavigatorDelegate1<TData> where TData : struct
{
    void EnterCompound(ref Navigator<TData> navigator, ref Navigator<TData>.Entry entry);
    void ExitCompound(ref Navigator<TData> navigator, ref Navigator<TData>.Entry entry);
}

internal interface INavigatorDelegate2<TData> : INavigatorDelegate1<TData> where TData : struct
{
    void OnAtom(ref Navigator<TData> navigator, Atom atom, int stackIndex);
}

internal interface INavigatorDelegate3<TData> : INavigatorDelegate2<TData> where TData : struct
{
    void OnComment(ref Navigator<TData> navigator, IComment comment, int stackIndex);
}
internal interface INavigatorDelegate4<TData> : INavigatorDelegate3<TData>, INavigatorDelegate2<TData> where TData : struct
{
    void EnterSequence(ref Navigator<TData> navigator, ref Navigator<TData>.Entry entry);
    void EnterAtom(ref Navigator<TData> navigator, ref Navigator<TData>.Entry entry);
    void EnterSlot(ref Navigator<TData> navigator, ref Navigator<TData>.Entry entry, ref Slot slot, int stackIndex);

    void ExitSequence(ref Navigator<TData> navigator, ref Navigator<TData>.Entry entry);
    void ExitAtom(ref Navigator<TData> navigator, ref Navigator<TData>.Entry entry);
}

internal enum EntryKind : byte
{
    Compound,
    Atom,
    Sequence,
}

/// <summary>
/// Reuses the NavigatorOptions values 32 and 64, so a cleanup value can be cast straight into the
/// options flags.
/// </summary>
public enum NavigatorCleanup
{
    None,
    ClearOnEnter = NavigatorOptions.ClearOnEnter,
    ClearOnExit = NavigatorOptions.ClearOnExit,
}

[Flags]
internal enum NavigatorOptions
{
    ErrorAtom = 8,
    LeftRight = 16,
    ClearOnEnter = 32,
    ClearOnExit = 64,
    SkipDescendants = 128
}

internal interface IWalkHandler<TData> where TData : struct
{
    bool Handle(ref Navigator<TData> navigator, ref Navigator<TData>.Entry entry);
}

/// <summary>
/// Same call shape as IWalkHandler, but it returns an int instead of a bool.
/// </summary>
internal interface IWalkHandler2<TData> where TData : struct
{
    int Handle(ref Navigator<TData> navigator, ref Navigator<TData>.Entry entry);
}
