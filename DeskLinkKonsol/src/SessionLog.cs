/*
 * Keeps an in-memory log of session events in two places. The first is a lock-guarded list of
 * entries that any thread can append to. The second is an observable collection of display strings
 * that is only changed through the application dispatcher. Add writes to the list at once and
 * queues the UI update, after which Changed fires on the dispatcher thread. GetAllText reads the
 * list, so it can hold entries whose lines have not yet reached the UI collection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace DeskLink.Konsol;

/// <summary>Anlık tanılama için dolaşımda olayların bellek içi kaydı (diske yazılmaz).</summary>
public sealed class SessionLogEntry
{
    public DateTime Time { get; init; } = DateTime.Now;
    public string Level { get; init; } = "INFO";
    public string Message { get; init; } = "";
    /// <summary>
    /// Time is formatted down to milliseconds, and the two-space gaps around the level are part of
    /// the text that both Lines and GetAllText carry.
    /// </summary>
    public string Display => $"{Time:HH:mm:ss.fff}  [{Level}]  {Message}";
}

public static class SessionLog
{
    /// <summary>
    /// Guards only Entries; Lines is kept consistent by touching it solely inside dispatcher
    /// callbacks.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<SessionLogEntry> Entries = new();

    /// <summary>Son olaylar (UI thread'inde doldurulur).</summary>
    public static ObservableCollection<string> Lines { get; } = new();

    public static event Action? Changed;

    public static void Info(string message) => Add("INFO", message);
    public static void Warn(string message) => Add("WARN", message);
    public static void Error(string message) => Add("ERROR", message);
    public static void Input(string message) => Add("INPUT", message);

    public static void Add(string level, string message)
    {
        var e = new SessionLogEntry { Level = level, Message = message };
        lock (Gate)
        {
            Entries.Add(e);
            // Trims in a batch rather than per entry: at 2001 entries the 501 oldest are removed,
            // leaving 1500, so RemoveRange runs about once every 500 adds.
            if (Entries.Count > 2000) Entries.RemoveRange(0, Entries.Count - 1500);
        }
        var app = System.Windows.Application.Current;
        // Without a running WPF application the entry stays in Entries but never reaches Lines,
        // and Changed is not raised.
        if (app == null) return;
        // BeginInvoke queues the update without waiting, so a caller on another thread does not
        // block on the UI thread.
        app.Dispatcher.BeginInvoke(new Action(() =>
        {
            Lines.Add(e.Display);
            while (Lines.Count > 1500) Lines.RemoveAt(0);
            Changed?.Invoke();
        }));
    }

    public static string GetAllText()
    {
        lock (Gate)
        {
            var sb = new StringBuilder();
            foreach (var x in Entries) sb.AppendLine(x.Display);
            return sb.ToString();
        }
    }

    public static void Clear()
    {
        // Entries is emptied immediately, while Lines is emptied later, when the dispatcher runs
        // the queued action.
        lock (Gate) Entries.Clear();
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            Lines.Clear();
            Changed?.Invoke();
        }));
    }
}
