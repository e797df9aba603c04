/*
 * Immutable records describing a shortcut action that can be triggered and the gesture saved for
 * it.
 */
using System;
using ValsaNia.Contracts.Features.Hotkeys;

namespace ValsaNia.Features.Hotkeys.Services;

public sealed record GlobalShortcutAction(string Id, string Name, string Category, Action Execute, Func<bool> CanExecute);

public sealed record GlobalShortcutBinding(string ActionId, ShortcutGesture Gesture);
