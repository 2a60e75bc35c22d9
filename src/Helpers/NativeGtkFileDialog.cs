/*
 * Shows native Linux GTK3 open, save and folder dialogs from .NET through direct calls into the
 * GTK and GLib shared libraries, and returns the chosen paths as tasks. Each public method hands
 * RunGtkDialogAsync a setup function that builds and configures the dialog and also returns a
 * closure that reads the result for a given response id. RunGtkDialogAsync queues that setup as a
 * GLib idle callback, runs a nested main loop until the dialog's "response" signal fires, and then
 * completes a TaskCompletionSource. Native strings from GTK are copied into managed strings and
 * released with g_free.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace PelreZo.Flux.Helpers;

/// <summary>
/// Direct GTK3 P/Invoke bindings for native file/folder dialogs on Linux.
/// Links directly to libgtk-3.so.0 and libglib-2.0.so.0.
/// </summary>
public static class NativeGtkFileDialog
{
    /// <summary>
    /// These sonames are resolved by the loader at the first call, so the GTK3 and GLib runtime
    /// libraries must be installed on the machine.
    /// </summary>
    private const string GtkLib = "libgtk-3.so.0";
    private const string GLibLib = "libglib-2.0.so.0";

    // GTK file chooser action constants
    private const int GTK_FILE_CHOOSER_ACTION_OPEN = 0;
    /// <summary>
    /// These values follow the order of GTK's GtkFileChooserAction enum, where open is 0, save is 1
    /// and select folder is 2.
    /// </summary>
    private const int GTK_FILE_CHOOSER_ACTION_SAVE = 1;
    private const int GTK_FILE_CHOOSER_ACTION_SELECT_FOLDER = 2;

    // GTK response IDs for dialog buttons
    private const int GTK_RESPONSE_ACCEPT = -3;
    /// <summary>
    /// Only GTK_RESPONSE_ACCEPT counts as a choice; Cancel, and any other id GTK sends such as when
    /// the window is closed, makes the result closures return null.
    /// </summary>
    private const int GTK_RESPONSE_CANCEL = -6;

    // ---- GTK P/Invoke declarations ----

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern bool gtk_init_check(nint argc, nint argv);

    /// <summary>
    /// The native function takes a variable number of arguments: the button label and response id
    /// pairs it reads must end with a zero pointer, which is why the declaration takes a terminator
    /// argument.
    /// </summary>
    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl,
        EntryPoint = "gtk_file_chooser_dialog_new")]
    private static extern nint gtk_file_chooser_dialog_new(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string title,
        nint parent,
        int action,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string button1_text,
        int response1_id,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string button2_text,
        int response2_id,
        nint terminator);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_widget_show_all(nint widget);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_widget_destroy(nint widget);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_file_chooser_set_select_multiple(nint chooser, bool select_multiple);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_file_chooser_set_current_name(nint chooser,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_file_chooser_set_current_folder(nint chooser,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string filename);

    /// <summary>
    /// A non-zero return is a newly allocated UTF-8 string that the caller must release with
    /// g_free; zero means nothing is selected.
    /// </summary>
    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint gtk_file_chooser_get_filename(nint chooser);

    /// <summary>
    /// Both the list and each string in it are owned by the caller, so every element is freed with
    /// g_free and then the list itself with g_slist_free.
    /// </summary>
    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint gtk_file_chooser_get_filenames(nint chooser);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint gtk_file_filter_new();

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_file_filter_set_name(nint filter,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_file_filter_add_pattern(nint filter,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string pattern);

    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void gtk_file_chooser_add_filter(nint chooser, nint filter);

    // GSList helpers
    [DllImport(GLibLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern uint g_slist_length(nint list);

    /// <summary>
    /// Each call walks the list from its head to reach index n.
    /// </summary>
    [DllImport(GLibLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint g_slist_nth_data(nint list, uint n);

    [DllImport(GLibLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_slist_free(nint list);

    // GLib memory free
    [DllImport(GLibLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_free(nint ptr);

    // GTK signal connection via GLib
    [DllImport(GtkLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern ulong g_signal_connect_data(nint instance,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string detailed_signal,
        GCallbackResponse c_handler,
        nint data,
        nint destroy_data,
        int connect_flags);

    // GLib main loop control
    [DllImport(GLibLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint g_main_context_default();

    /// <summary>
    /// Passing false creates the loop in a stopped state; g_main_loop_run starts it later.
    /// </summary>
    [DllImport(GLibLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint g_main_loop_new(nint context, bool is_running);

    [DllImport(GLibLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_main_loop_run(nint loop);

    [DllImport(GLibLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_main_loop_quit(nint loop);

    [DllImport(GLibLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_main_loop_unref(nint loop);

    /// <summary>
    /// GLib keeps only the raw function pointer, so the managed delegate must be kept reachable
    /// until the callback has run.
    /// </summary>
    [DllImport(GLibLib, CallingConvention = CallingConvention.Cdecl)]
    private static extern void g_idle_add(GSourceFunc function, nint data);

    // ---- Callback delegate types ----

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void GCallbackResponse(nint dialog, int responseId, nint userData);

    /// <summary>
    /// The return value tells GLib whether to keep the idle source; false removes it after a single
    /// run.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate bool GSourceFunc(nint user_data);

    // ---- Public API ----

    /// <summary>
    /// Shows a native GTK3 open-file dialog and returns the selected paths.
    /// Returns an empty array if the user cancels.
    /// </summary>
    public static Task<string[]> ShowOpenFileDialogAsync(
        string title,
        bool multiSelect,
        string startDirectory,
        params (string filterName, string[] patterns)[] filters)
    {
        // The setup lambda runs later on the GLib thread; the result closure captures the dialog
        // handle and multiSelect so it can read the selection when the response arrives.
        return RunGtkDialogAsync(() =>
        {
            nint dialog = gtk_file_chooser_dialog_new(
                title: title,
                parent: nint.Zero,
                action: GTK_FILE_CHOOSER_ACTION_OPEN,
                button1_text: "_Cancel",
                response1_id: GTK_RESPONSE_CANCEL,
                button2_text: "_Open",
                response2_id: GTK_RESPONSE_ACCEPT,
                terminator: nint.Zero);

            // Without this, GTK allows only one file even in the open action, and
            // gtk_file_chooser_get_filenames would hold at most one entry.
            gtk_file_chooser_set_select_multiple(dialog, multiSelect);
            // A blank or non-existent startDirectory is ignored, leaving GTK's default folder.
            SetInitialDirectory(dialog, startDirectory);
            // Filters are added in argument order, followed by an "All Files" entry.
            ApplyFilters(dialog, filters);

            return (dialog, (int response) =>
            {
                // On any other response the task completes with null rather than an array.
                if (response != GTK_RESPONSE_ACCEPT)
                    return null;
                if (multiSelect)
                {
                    // A zero list pointer is treated as an accepted dialog with nothing chosen,
                    // giving an empty array.
                    nint slist = gtk_file_chooser_get_filenames(dialog);
                    if (slist == nint.Zero)
                        return Array.Empty<string>();
                    // The count is read once up front and then used to fetch each element by
                    // index.
                    uint count = g_slist_length(slist);
                    var results = new List<string>();
                    for (uint i = 0; i < count; i++)
                    {
                        nint strPtr = g_slist_nth_data(slist, i);
                        if (strPtr != nint.Zero)
                        {
                            string? path = Marshal.PtrToStringUTF8(strPtr);
                            if (!string.IsNullOrEmpty(path))
                                results.Add(path);
                            // Each element is freed even when its text is empty, so none of the
                            // strings GTK allocated is left unreleased.
                            g_free(strPtr);
                        }
                    }
                    // g_slist_free releases only the list nodes, which is why the strings were
                    // freed one by one above.
                    g_slist_free(slist);
                    return results.ToArray();
                }
                else
                {
                    // The managed copy is taken before g_free, so the returned string stays valid
                    // after the native buffer is released.
                    nint strPtr = gtk_file_chooser_get_filename(dialog);
                    if (strPtr == nint.Zero)
                        return Array.Empty<string>();
                    string? path = Marshal.PtrToStringUTF8(strPtr);
                    g_free(strPtr);
                    // An empty or undecodable path is reported as no selection rather than as a
                    // one-element array.
                    return string.IsNullOrEmpty(path) ? Array.Empty<string>() : new[] { path };
                }
            });
        });
    }

    /// <summary>
    /// Shows a native GTK3 save-file dialog and returns the selected path, or null if cancelled.
    /// </summary>
    public static Task<string?> ShowSaveFileDialogAsync(
        string title,
        string defaultName,
        string startDirectory,
        params (string filterName, string[] patterns)[] filters)
    {
        // The shared runner yields a string array; the continuation turns null or an empty array
        // into null and otherwise returns the first element, for example { "/home/a/out.mp4" }
        // becomes "/home/a/out.mp4".
        return RunGtkDialogAsync(() =>
        {
            nint dialog = gtk_file_chooser_dialog_new(
                title: title,
                parent: nint.Zero,
                action: GTK_FILE_CHOOSER_ACTION_SAVE,
                button1_text: "_Cancel",
                response1_id: GTK_RESPONSE_CANCEL,
                button2_text: "_Save",
                response2_id: GTK_RESPONSE_ACCEPT,
                terminator: nint.Zero);

            SetInitialDirectory(dialog, startDirectory);
            // The name fills the dialog's file name field; blank names are skipped so GTK keeps
            // its empty field.
            if (!string.IsNullOrWhiteSpace(defaultName))
                gtk_file_chooser_set_current_name(dialog, defaultName);
            ApplyFilters(dialog, filters);

            return (dialog, (int response) =>
            {
                if (response != GTK_RESPONSE_ACCEPT)
                    return null;
                // For the save action this is the full path of the typed name inside the current
                // folder.
                nint strPtr = gtk_file_chooser_get_filename(dialog);
                if (strPtr == nint.Zero)
                    return null;
                string? path = Marshal.PtrToStringUTF8(strPtr);
                g_free(strPtr);
                return path == null ? null : new[] { path };
            });
        }).ContinueWith(t => t.Result?.Length > 0 ? t.Result[0] : null);
    }

    /// <summary>
    /// Shows a native GTK3 folder-select dialog and returns the selected folder path, or null if cancelled.
    /// </summary>
    public static Task<string?> ShowFolderSelectDialogAsync(string title, string startDirectory)
    {
        // Uses the same single-path continuation as the save dialog, but no filters apply because
        // only folders can be chosen.
        return RunGtkDialogAsync(() =>
        {
            nint dialog = gtk_file_chooser_dialog_new(
                title: title,
                parent: nint.Zero,
                action: GTK_FILE_CHOOSER_ACTION_SELECT_FOLDER,
                button1_text: "_Cancel",
                response1_id: GTK_RESPONSE_CANCEL,
                button2_text: "_Select Folder",
                response2_id: GTK_RESPONSE_ACCEPT,
                terminator: nint.Zero);

            SetInitialDirectory(dialog, startDirectory);

            return (dialog, (int response) =>
            {
                if (response != GTK_RESPONSE_ACCEPT)
                    return null;
                nint strPtr = gtk_file_chooser_get_filename(dialog);
                if (strPtr == nint.Zero)
                    return null;
                string? path = Marshal.PtrToStringUTF8(strPtr);
                g_free(strPtr);
                return path == null ? null : new[] { path };
            });
        }).ContinueWith(t => t.Result?.Length > 0 ? t.Result[0] : null);
    }

    // ---- Internal helpers ----

    /// <summary>
    /// Runs a GTK dialog on a GLib main loop, returning the extracted results.
    /// The setup function must return the dialog handle and a response-extraction function.
    /// </summary>
    private static Task<string[]> RunGtkDialogAsync(Func<(nint dialog, Func<int, string[]> extractResults)> setupFunc)
    {
        // The task is completed from inside the GTK response callback or its error handlers; the
        // Try methods make only the first outcome count.
        var tcs = new TaskCompletionSource<string[]>();

        // Schedule on GLib idle (which runs on the GTK main thread when idle). The native side
        // holds only a function pointer, so a handle keeps the delegate alive until GLib runs it.
        GCHandle idleHandle = default;
        // The whole dialog runs inside this callback, which is invoked when the default GLib
        // context next dispatches idle sources, and does not return until the dialog is answered.
        GSourceFunc idle = _ =>
        {
            try
            {
                // GTK is initialised with no command-line arguments before any widget is created.
                gtk_init_check(nint.Zero, nint.Zero);

                // Setup runs after initialisation, so the native dialog and filter calls always
                // follow gtk_init_check.
                var (dialog, extractResults) = setupFunc();

                // The nested loop lets GTK process events for the dialog while this idle callback
                // waits.
                nint loop = g_main_loop_new(g_main_context_default(), false);

                // The response id passed here is the one given to the matching button in
                // gtk_file_chooser_dialog_new, or another GTK id if the window is closed.
                GCallbackResponse callback = (dialogPtr, responseId, userData) =>
                {
                    try
                    {
                        // Results are read before the dialog is destroyed, since the extraction
                        // closure queries the dialog's selection.
                        string[] results = extractResults(responseId);
                        tcs.TrySetResult(results);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                    finally
                    {
                        // Destroying first and then quitting lets g_main_loop_run return with the
                        // dialog already closed; this runs on success and failure alike.
                        gtk_widget_destroy(dialogPtr);
                        g_main_loop_quit(loop);
                    }
                };

                // No user data or destroy notify is passed; the closure gets everything it needs
                // from captured variables.
                g_signal_connect_data(dialog, "response", callback, nint.Zero, nint.Zero, 0);
                gtk_widget_show_all(dialog);
                // Blocks until the response callback calls g_main_loop_quit.
                g_main_loop_run(loop);
                // Drops the reference taken by g_main_loop_new once the loop has stopped.
                g_main_loop_unref(loop);

                // Keep the delegate alive until the signal has been delivered
                GC.KeepAlive(callback);
            }
            catch (Exception ex)
            {
                // Failures in init, setup or the signal connection fault the task instead of
                // escaping into native code.
                tcs.TrySetException(ex);
            }

            // Released only after all work is done, so the idle delegate stays reachable for its
            // whole native run.
            idleHandle.Free();
            return false; // don't repeat this idle source
        };
        // The handle is taken before g_idle_add, so the delegate cannot be collected before GLib
        // calls it.
        idleHandle = GCHandle.Alloc(idle);
        g_idle_add(idle, nint.Zero);

        // The task is returned at once and completes only when the dialog has been answered.
        return tcs.Task;
    }

    private static void SetInitialDirectory(nint dialog, string startDirectory)
    {
        // Both checks must pass: a null, empty or whitespace path, or a folder that does not
        // exist, leaves GTK's default location.
        if (!string.IsNullOrWhiteSpace(startDirectory) && Directory.Exists(startDirectory))
            gtk_file_chooser_set_current_folder(dialog, startDirectory);
    }

    private static void ApplyFilters(nint dialog, (string filterName, string[] patterns)[] filters)
    {
        // With null or no filters, the loop is skipped and the dialog shows only the "All Files"
        // entry.
        if (filters != null && filters.Length != 0)
        {
            foreach (var (filterName, patterns) in filters)
            {
                // Each tuple becomes one named entry in the dialog's filter list, whose glob
                // patterns are matched together.
                nint filter = gtk_file_filter_new();
                gtk_file_filter_set_name(filter, filterName);
                foreach (var pattern in patterns)
                {
                    // Normalises every pattern to the "*.ext" form. For example, "mp4", ".mp4" and
                    // "*mp4" all become "*.mp4", while "*.mp4" and a lone "*" are kept as is.
                    string p = pattern == "*" || pattern.StartsWith("*.") ? pattern : "*." + pattern.TrimStart('*', '.');
                    gtk_file_filter_add_pattern(filter, p);
                }
                gtk_file_chooser_add_filter(dialog, filter);
            }
        }
        // Always add an "All Files" filter so the user can pick anything
        nint allFilter = gtk_file_filter_new();
        // This entry is added after every caller filter, so it is always last in the list.
        gtk_file_filter_set_name(allFilter, "All Files");
        gtk_file_filter_add_pattern(allFilter, "*");
        gtk_file_chooser_add_filter(dialog, allFilter);
    }
}
