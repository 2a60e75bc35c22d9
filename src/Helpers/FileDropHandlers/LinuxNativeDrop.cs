using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using PelreZo.Flux.Interfaces;

namespace PelreZo.Flux.Helpers.FileDropHandlers;

/// <summary>
/// Helper class for enabling native Linux GTK3 file drag-and-drop on a Blazor WebKitGTK window.
/// Automatically filters out drops near the edges of the parent window.
/// </summary>
public static class LinuxNativeDrop
{
    private const string LibGtk = "libgtk-3.so.0";
    private const string LibGObject = "libgobject-2.0.so.0";
    private const string LibGdk = "libgdk-3.so.0";

    #region P/Invoke Imports

    [DllImport(LibGtk, EntryPoint = "gtk_window_list_toplevels")]
    private static extern nint gtk_window_list_toplevels();

    [DllImport(LibGtk, EntryPoint = "gtk_container_forall")]
    private static extern void gtk_container_forall(nint container, nint callback, nint data);

    [DllImport(LibGObject, EntryPoint = "g_signal_connect_data")]
    private static extern ulong g_signal_connect_data(
        nint instance,
        string detailed_signal,
        nint c_handler,
        nint data,
        nint destroy_data,
        int connect_flags);

    [DllImport(LibGtk, EntryPoint = "gtk_drag_dest_set")]
    private static extern void gtk_drag_dest_set(nint widget, int flags, nint targets, int n_targets, int actions);

    [DllImport(LibGtk, EntryPoint = "gtk_drag_dest_get_target_list")]
    private static extern nint gtk_drag_dest_get_target_list(nint widget);

    [DllImport(LibGtk, EntryPoint = "gtk_target_list_new")]
    private static extern nint gtk_target_list_new(nint targets, uint n_targets);

    [DllImport(LibGtk, EntryPoint = "gtk_target_list_add_uri_targets")]
    private static extern void gtk_target_list_add_uri_targets(nint list, uint info);

    [DllImport(LibGtk, EntryPoint = "gtk_drag_dest_set_target_list")]
    private static extern void gtk_drag_dest_set_target_list(nint widget, nint target_list);

    [DllImport(LibGtk, EntryPoint = "gtk_drag_get_data")]
    private static extern void gtk_drag_get_data(nint widget, nint context, nint target, uint time);

    [DllImport(LibGtk, EntryPoint = "gtk_drag_finish")]
    private static extern void gtk_drag_finish(nint context, bool success, bool del, uint time);

    [DllImport(LibGtk, EntryPoint = "gtk_selection_data_get_uris")]
    private static extern nint gtk_selection_data_get_uris(nint selectionData);

    [DllImport(LibGtk, EntryPoint = "gtk_widget_get_allocation")]
    private static extern void gtk_widget_get_allocation(nint widget, out GtkAllocation allocation);

    [DllImport(LibGtk, EntryPoint = "gtk_widget_get_toplevel")]
    private static extern nint gtk_widget_get_toplevel(nint widget);

    [DllImport(LibGtk, EntryPoint = "gtk_widget_translate_coordinates")]
    private static extern bool gtk_widget_translate_coordinates(nint src_widget, nint dest_widget, int src_x, int src_y, out int dest_x, out int dest_y);

    [DllImport(LibGdk, EntryPoint = "gdk_drag_status")]
    private static extern void gdk_drag_status(nint context, int action, uint time);

    [DllImport(LibGdk, EntryPoint = "gdk_atom_intern")]
    private static extern nint gdk_atom_intern(string atom_name, bool only_if_exists);

    [DllImport(LibGObject, EntryPoint = "g_strfreev")]
    private static extern void g_strfreev(nint strArray);

    [DllImport(LibGObject, EntryPoint = "g_list_free")]
    private static extern void g_list_free(nint list);

    [DllImport(LibGObject, EntryPoint = "g_idle_add")]
    private static extern uint g_idle_add(nint function, nint data);

    #endregion

    #region Constants & Structs
    private const int GDK_ACTION_COPY = 1;
    private const double EDGE_MARGIN_PERCENT = 0.08; // Ignore drops closer to the window edges

    [StructLayout(LayoutKind.Sequential)]
    private struct GtkAllocation
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }
    #endregion

    #region Delegate Definitions
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate bool DragMotionDelegate(nint widget, nint context, int x, int y, uint time, nint user_data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DragLeaveDelegate(nint widget, nint context, uint time, nint user_data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate bool DragDropDelegate(nint widget, nint context, int x, int y, uint time, nint user_data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DragDataReceivedDelegate(
        nint widget, nint context, int x, int y,
        nint selectionData, uint info, uint time, nint user_data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void GtkCallback(nint widget, nint data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate bool GSourceFunc(nint data);
    #endregion

    #region State Holders
    /// <summary>
    /// The delegates live in static fields so the garbage collector keeps them while GTK holds the
    /// function pointers made from them.
    /// </summary>
    private static DragMotionDelegate _dragMotionDelegate;
    private static DragLeaveDelegate _dragLeaveDelegate;
    private static DragDropDelegate _dragDropDelegate;
    private static DragDataReceivedDelegate _dragDataReceivedDelegate;
    private static GtkCallback _containerCallback;
    private static GSourceFunc _leaveIdleDelegate;

    private static Action<string[]> _onFilesDropped;
    private static Action _onDragOver;
    private static Action _onDragLeave;
    private static ILogger _logger;

    private static bool _isDraggingOver = false;
    private static bool _dropOnIdle = false;
    private static bool _dropAwaitingData = false;
    private static readonly List<string> _cachedPaths = new();
    private static nint _uriTargetAtom = nint.Zero;
    private static readonly HashSet<nint> _hookedWidgets = new();

    // Store last known mouse coordinates relative to the parent window
    private static int _lastWindowX = -1;
    private static int _lastWindowY = -1;
    #endregion

    /// <summary>
    /// Enables native file drops bounded by an edge margin on the application's top-level GTK window.
    /// </summary>
    public static void Enable(
        Action<string[]> onFilesDropped,
        Action onDragOver = null,
        Action onDragLeave = null,
        ILogger logger = null)
    {
        _onFilesDropped = onFilesDropped;
        _onDragOver = onDragOver;
        _onDragLeave = onDragLeave;
        _logger = logger;

        _logger?.ILog("[LinuxNativeDrop] Enabling bounded drop-zone strategy...");

        _uriTargetAtom = gdk_atom_intern("text/uri-list", false);

        nint toplevelsList = gtk_window_list_toplevels();
        if (toplevelsList == nint.Zero) return;

        // The first field of a GList node is its data pointer, so this reads the first toplevel
        // window; only that window's tree gets hooked.
        nint rootWidget = Marshal.ReadIntPtr(toplevelsList, 0);
        // g_list_free releases the list nodes only, not the windows they point to, so rootWidget
        // stays usable.
        g_list_free(toplevelsList);

        if (rootWidget == nint.Zero) return;

        _dragMotionDelegate = OnDragMotion;
        _dragLeaveDelegate = OnDragLeave;
        _dragDropDelegate = OnDragDrop;
        _dragDataReceivedDelegate = OnDragDataReceived;
        _containerCallback = RecursiveHookWidget;
        _leaveIdleDelegate = OnLeaveIdle;

        _hookedWidgets.Clear();
        HookWidgetTree(rootWidget);

        _logger?.ILog($"[LinuxNativeDrop] Inset margin handler attached to {_hookedWidgets.Count} GTK widgets.");
    }

    private static void HookWidgetTree(nint widget)
    {
        // The set stops a widget reached twice in the walk from getting duplicate signal handlers.
        if (widget == nint.Zero || _hookedWidgets.Contains(widget)) return;

        _hookedWidgets.Add(widget);

        // Flags 0 turn off GTK's default drop handling, which is why the handlers call
        // gdk_drag_status and gtk_drag_finish themselves.
        gtk_drag_dest_set(widget, 0, nint.Zero, 0, GDK_ACTION_COPY);

        nint targetList = gtk_drag_dest_get_target_list(widget);
        if (targetList == nint.Zero)
            targetList = gtk_target_list_new(nint.Zero, 0);

        gtk_target_list_add_uri_targets(targetList, 0);
        gtk_drag_dest_set_target_list(widget, targetList);

        g_signal_connect_data(widget, "drag-motion",
            Marshal.GetFunctionPointerForDelegate(_dragMotionDelegate), nint.Zero, nint.Zero, 0);

        g_signal_connect_data(widget, "drag-leave",
            Marshal.GetFunctionPointerForDelegate(_dragLeaveDelegate), nint.Zero, nint.Zero, 0);

        g_signal_connect_data(widget, "drag-drop",
            Marshal.GetFunctionPointerForDelegate(_dragDropDelegate), nint.Zero, nint.Zero, 0);

        g_signal_connect_data(widget, "drag-data-received",
            Marshal.GetFunctionPointerForDelegate(_dragDataReceivedDelegate), nint.Zero, nint.Zero, 0);

        try
        {
            // forall also visits internal children, so every nested widget, including the web
            // view's, gets the same handlers.
            gtk_container_forall(widget,
                Marshal.GetFunctionPointerForDelegate(_containerCallback), nint.Zero);
        }
        catch { }
    }

    private static void RecursiveHookWidget(nint widget, nint data)
    {
        HookWidgetTree(widget);
    }

    private static bool OnDragMotion(nint widget, nint context, int x, int y, uint time, nint user_data)
    {
        // The drag goes on: a leave just before came from crossing into this widget
        _dropOnIdle = false;

        // 1. Translate coordinate from this specific sub-widget up to the real root Window
        nint rootWindow = gtk_widget_get_toplevel(widget);
        if (rootWindow != nint.Zero)
        {
            int winX, winY;
            // If translation fails, the previous position is kept; the initial -1 always fails the
            // zone test below, because a margin is never negative.
            if (gtk_widget_translate_coordinates(widget, rootWindow, x, y, out winX, out winY))
            {
                _lastWindowX = winX;
                _lastWindowY = winY;
            }
        }

        // Only the first motion of a drag fetches the data; the URIs arrive later through
        // drag-data-received.
        if (!_isDraggingOver)
        {
            _isDraggingOver = true;
            _cachedPaths.Clear();

            _logger?.ILog($"[LinuxNativeDrop] Drag entered widget 0x{widget:X}. Pre-fetching files...");
            
            // Notify the UI immediately
            _onDragOver?.Invoke();

            gtk_drag_get_data(widget, context, _uriTargetAtom, time);
        }

        // Always report COPY so GTK shows the copy cursor.
        gdk_drag_status(context, GDK_ACTION_COPY, time);
        // Returning true tells GTK this position accepts the drop.
        return true;
    }

    private static void OnDragLeave(nint widget, nint context, uint time, nint user_data)
    {
        // After drag-drop has cleared the flag, a later leave does nothing.
        if (!_isDraggingOver) return;

        // 2. Determine if the drag was released within the ACCEPTABLE center zone
        nint rootWindow = gtk_widget_get_toplevel(widget);
        bool isValidDropZone = false;

        if (rootWindow != nint.Zero)
        {
            GtkAllocation rootAlloc;
            gtk_widget_get_allocation(rootWindow, out rootAlloc);

            // Calculate the safe margin boundaries (8% of window dimensions)
            int marginX = (int)(rootAlloc.Width * EDGE_MARGIN_PERCENT);
            int marginY = (int)(rootAlloc.Height * EDGE_MARGIN_PERCENT);

            // Check if the last known mouse position was safely inside the boundaries
            bool isInsideX = _lastWindowX >= marginX && _lastWindowX <= (rootAlloc.Width - marginX);
            bool isInsideY = _lastWindowY >= marginY && _lastWindowY <= (rootAlloc.Height - marginY);

            isValidDropZone = isInsideX && isInsideY;
            _logger?.ILog($"[LinuxNativeDrop] Leave at ({_lastWindowX}, {_lastWindowY}) on Window ({rootAlloc.Width}x{rootAlloc.Height}). Safe zone: {isValidDropZone}");
        }

        _isDraggingOver = false;
        _onDragLeave?.Invoke(); // Removes CSS highlight panel

        // SCENARIO A: Valid release inside the center (inset) margin. GTK also sends a leave when
        // the pointer only moves on to another hooked widget, so the drop waits until the main
        // loop is idle; a drag-motion on the next widget before then cancels it.
        if (isValidDropZone && _cachedPaths.Count > 0)
        {
            _dropOnIdle = true;
            // The idle callback runs after pending events, so a drag-motion on the next widget can
            // reset _dropOnIdle first.
            g_idle_add(Marshal.GetFunctionPointerForDelegate(_leaveIdleDelegate), nint.Zero);
        }
        // SCENARIO B: Leaving through the edge margin, dropped outside the window, or cancelled
        else
        {
            _logger?.WLog("[LinuxNativeDrop] Drag exited through edge margin or cancelled. Drop ignored.");
            _cachedPaths.Clear();
        }
    }

    private static bool OnLeaveIdle(nint data)
    {
        // The count check keeps paths already delivered by drag-drop from being sent a second
        // time.
        if (_dropOnIdle && _cachedPaths.Count > 0)
        {
            _logger?.ILog($"[LinuxNativeDrop] Valid drop inside safety bounds! Processing {_cachedPaths.Count} path(s):");
            foreach (var p in _cachedPaths) _logger?.ILog("  -> " + p);

            // ToArray hands the callback a copy, since the list is cleared right after.
            _onFilesDropped?.Invoke(_cachedPaths.ToArray());
            // NOTE: Clear cached paths here ONLY after triggering the import action
            _cachedPaths.Clear();
        }
        _dropOnIdle = false;
        // Returning false removes the idle source, so it fires once per scheduled leave.
        return false; // run once
    }

    private static bool OnDragDrop(nint widget, nint context, int x, int y, uint time, nint user_data)
    {
        _logger?.ILog($"[LinuxNativeDrop] Signal -> drag-drop on Widget 0x{widget:X}");
        // Clearing the flag makes any following leave return early instead of scheduling a second
        // drop.
        _isDraggingOver = false;
        _onDragLeave?.Invoke();

        // If paths are already cached, complete the drop immediately
        if (_cachedPaths.Count > 0)
        {
            _onFilesDropped?.Invoke(_cachedPaths.ToArray());
            _cachedPaths.Clear();
            // success true with delete false reports a completed copy, so the source keeps its
            // files.
            gtk_drag_finish(context, true, false, time);
            return true;
        }

        // Fallback fetch if nothing is cached yet; the drop completes when the data arrives
        _dropAwaitingData = true;
        gtk_drag_get_data(widget, context, _uriTargetAtom, time);
        return true;
    }

    private static void OnDragDataReceived(
        nint widget,
        nint context,
        int x,
        int y,
        nint selectionData,
        uint info,
        uint time,
        nint user_data)
    {
        if (selectionData == nint.Zero) return;

        nint urisPtr = gtk_selection_data_get_uris(selectionData);
        if (urisPtr == nint.Zero) return;

        // Each payload replaces the cache, so the last received list is the one delivered.
        _cachedPaths.Clear();

        // The URIs come as a NULL-terminated array of string pointers, walked one pointer size at
        // a time.
        int offset = 0;
        while (true)
        {
            nint strPtr = Marshal.ReadIntPtr(urisPtr, offset);
            if (strPtr == nint.Zero) break;

            string raw = Marshal.PtrToStringAnsi(strPtr);

            // Resolve the URI to a local path
            string realPath = ResolvePath(raw);

            if (!string.IsNullOrWhiteSpace(realPath))
                _cachedPaths.Add(realPath);

            offset += IntPtr.Size;
        }

        // g_strfreev frees the array and every string, which is fine here because each one was
        // already copied to a managed string.
        g_strfreev(urisPtr);
        _logger?.ILog($"[LinuxNativeDrop] Cached {_cachedPaths.Count} path(s).");

        // A drop that came before its data completes now
        if (_dropAwaitingData)
        {
            _dropAwaitingData = false;
            if (_cachedPaths.Count > 0)
                _onFilesDropped?.Invoke(_cachedPaths.ToArray());
            // The cache is cleared even when empty, so the next drag starts fresh.
            _cachedPaths.Clear();
            // GTK is told the drop finished even when no path resolved.
            gtk_drag_finish(context, true, false, time);
        }
    }

    private static string ResolvePath(string rawUri)
    {
        if (string.IsNullOrWhiteSpace(rawUri))
            return null;

        string localPath;

        // 1. First, see if .NET can natively recognize it as a valid absolute URI and is a file
        if (Uri.TryCreate(rawUri, UriKind.Absolute, out Uri parsedUri) && parsedUri.IsFile)
        {
            localPath = parsedUri.LocalPath;
        }
        // 2. Fallback for malformed or unusual file URIs
        else if (rawUri.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            // Skip the prefix and decode standard percent-encoding manually
            string strippedPath = rawUri.Substring(7);
            localPath = Uri.UnescapeDataString(strippedPath);
        }
        else
        {
            // Not a file URI (e.g., a web URL or raw text string), ignore it
            return null;
        }

        // 3. HOST MAPPING: Strip the host mount prefix used inside sandboxes
        if (localPath.StartsWith("/var/run/host/", StringComparison.OrdinalIgnoreCase))
        {
            // The cut leaves out the trailing slash, so "/var/run/host/home/u/f" becomes
            // "/home/u/f" and stays absolute.
            localPath = localPath.Substring("/var/run/host".Length);
        }

        return localPath;
    }
}
