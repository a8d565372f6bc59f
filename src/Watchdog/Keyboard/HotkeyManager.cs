/*
 * Listens to every key press system-wide through a SharpHook global hook and runs registered
 * actions when the exact set of held keys matches a stored combination. Combinations are stored as
 * normalized strings: split on '+', trimmed, lower-cased and sorted, so "Win+Alt+E" and "e + alt +
 * win" both become "alt+e+win". Press and release events maintain a set of held keys, and each
 * press rebuilds the same kind of string from that set to look up the dictionary. Register
 * hotkeys, then call Start; Dispose detaches the handlers and disposes the hook.
 */
using SharpHook;
using SharpHook.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Watchdog.Keyboard;

/// <summary>
/// Глобальный менеджер горячих клавиш на SharpHook для Windows/Linux.
/// Поддерживает регистрацию комбинаций с несколькими клавишами (модификаторы)
/// и работу без фокуса.
/// </summary>
public class HotkeyManager : IDisposable
{
    /// <summary>
    /// Глобальный перехватчик событий клавиатуры.
    /// </summary>
    private readonly TaskPoolGlobalHook _hook;

    /// <summary>
    /// Зарегистрированные горячие клавиши и привязанные к ним действия.
    /// Ключ — нормализованная строка комбинации (например, "alt+e+win"), значение — делегат-обработчик.
    /// </summary>
    private readonly Dictionary<string, Action> _hotkeys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Текущее множество нажатых клавиш.
    /// </summary>
    private readonly HashSet<KeyCode> _currentPressedKeys = [];

    /// <summary>
    /// Создаёт новый HotkeyManager и инициализирует глобальный перехватчик событий клавиатуры.
    /// </summary>
    public HotkeyManager()
    {
        _hook = new TaskPoolGlobalHook();
        _hook.KeyPressed += OnKeyPressed;
        _hook.KeyReleased += OnKeyReleased;
    }

    /// <summary>
    /// Регистрирует горячую клавишу с произвольной комбинацией (например, "win+alt+e", "ctrl+alt+z", и т.д.).
    /// Если горячая клавиша уже зарегистрирована, действие будет добавлено к существующему.
    /// Можно указать сколько угодно модификаторов ("ctrl", "alt", "shift", "win"), регистр не важен, порядок не важен.
    /// </summary>
    public void RegisterHotkey(string combination, Action action)
    {
        var normalized = NormalizeCombination(combination);

        // Delegates combine, so registering a second action runs both in registration order, and
        // the same action added twice runs twice.
        if (_hotkeys.ContainsKey(normalized))
            _hotkeys[normalized] += action;
        else
            _hotkeys[normalized] = action;
    }

    /// <summary>
    /// Удаляет конкретное действие из комбинации горячих клавиш.
    /// </summary>
    public void UnregisterHotkey(string combination, Action action)
    {
        var normalized = NormalizeCombination(combination);
        if (_hotkeys.ContainsKey(normalized))
        {
            _hotkeys[normalized] -= action;
            // Removing the last delegate leaves null, and the entry is then dropped so the
            // dictionary never keeps an empty combination.
            if (_hotkeys[normalized] is null)
                _hotkeys.Remove(normalized);
        }
    }

    /// <summary>
    /// Полностью удаляет горячую клавишу.
    /// </summary>
    public void ClearHotkey(string combination)
    {
        var normalized = NormalizeCombination(combination);
        _hotkeys.Remove(normalized);
    }

    /// <summary>
    /// Запускает подслушивание клавиатуры глобально.
    /// </summary>
    public void Start()
    {
        // RunAsync is not awaited: its task runs for the life of the hook, and calling Start again
        // while the hook runs does nothing.
        if (!_hook.IsRunning)
            _hook.RunAsync();
    }

    /// <summary>
    /// Событие нажатия любой клавиши. Добавляет клавишу в список "нажатых",
    /// затем проверяет, не совпала ли она с одной из существующих горячих комбинаций.
    /// </summary>
    private void OnKeyPressed(object? sender, KeyboardHookEventArgs e)
    {
        // A HashSet ignores a key that is already held, so a repeated press re-checks the
        // combination without growing the set.
        _currentPressedKeys.Add(e.Data.KeyCode);
        CheckHotkeys();
    }

    /// <summary>
    /// Событие отпускания клавиши. Убирает её из списка "нажатых".
    /// </summary>
    private void OnKeyReleased(object? sender, KeyboardHookEventArgs e)
    {
        _currentPressedKeys.Remove(e.Data.KeyCode);
    }

    /// <summary>
    /// Проверяет, есть ли зарегистрированная горячая клавиша для текущей комбинации нажатых клавиш.
    /// Если горячая клавиша найдена, вызывает её action.
    /// </summary>
    private void CheckHotkeys()
    {
        if (_currentPressedKeys.Count == 0)
            return;

        // Сделаем строку из всех нажатых клавиш (нормализованной через FriendlyName, и отсортированной)
        string combination = string.Join(
            "+",
            _currentPressedKeys
                .Select(k => FriendlyName(k).ToLowerInvariant())
                .Where(name => !string.IsNullOrEmpty(name))
                .OrderBy(name => name)
        );

        // Only an exact match fires: with "ctrl+alt+z" registered, holding Ctrl+Alt+Shift+Z builds
        // "alt+ctrl+shift+z" and nothing runs. Every press that leaves the set equal to the
        // combination fires it, not only the first.
        if (_hotkeys.TryGetValue(combination, out var action))
        {
            action?.Invoke();
        }
    }

    /// <summary>
    /// Приводит строку комбинации к каноническому виду (alphabetical order, lowercase).
    /// </summary>
    private string NormalizeCombination(string combination)
    {
        // Разбиваем по "+", трим, к нижнему регистру, сортируем и соединяем
        return string.Join(
            "+",
            combination
                .ToLowerInvariant()
                .Split('+')
                .Select(k => k.Trim())
                .OrderBy(k => k)
        );
    }

    /// <summary>
    /// Преобразует код клавиши SharpHook (KeyCode) в строку для сравнения с пользовательскими комбинациями.
    /// Например, KeyCode.VcLeftControl -> "ctrl"
    /// </summary>
    private string FriendlyName(KeyCode code)
    {
        // Left and right modifiers share one name, so a registration cannot tell them apart; other
        // keys lose the Vc prefix, e.g. VcZ becomes "Z" and CheckHotkeys lower-cases it.
        // Registered names must use these forms, e.g. "ctrl" rather than "control".
        return code switch
        {
            KeyCode.VcLeftControl or KeyCode.VcRightControl => "ctrl",
            KeyCode.VcLeftShift or KeyCode.VcRightShift => "shift",
            KeyCode.VcLeftAlt or KeyCode.VcRightAlt => "alt",
            KeyCode.VcLeftMeta or KeyCode.VcRightMeta => "win", // На Linux это Super, на Windows — Win
            _ => code.ToString().Replace("Vc", "") // обычная клавиша: например "E", "D", "Z"
        };
    }

    /// <summary>
    /// Остановка и освобождение ресурсов.
    /// </summary>
    public void Dispose()
    {
        // Handlers are detached before disposal so no event reaches the manager while the hook
        // shuts down.
        _hook.KeyPressed -= OnKeyPressed;
        _hook.KeyReleased -= OnKeyReleased;
        _hook.Dispose();
    }
}
