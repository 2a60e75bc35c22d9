/*
 * Lets files dragged from Finder onto the app reach managed code on macOS. Enable replaces four
 * dragging methods on the WKWebView class itself, so every web view in the process is affected.
 * The replacement static methods read the callbacks and logger that Enable stores in static
 * fields. Entering or moving a drag offers a copy and raises drag-over, leaving raises drag-leave,
 * and dropping reads the pasteboard's file URLs and passes their paths to the drop callback.
 */
using System.Runtime.InteropServices;
using PelreZo.Flux.Interfaces;

namespace PelreZo.Flux.Helpers.FileDropHandlers;

/// <summary>
/// Native macOS file drag-and-drop: replaces the NSDraggingDestination methods of the WKWebView
/// class through the Objective-C runtime and reads the dropped file URLs from the pasteboard.
/// </summary>
public static class MacNativeDrop
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";
    /// <summary>
    /// Returned from the entered and updated handlers to accept the drag as a copy.
    /// </summary>
    private const nint NSDragOperationCopy = 1;

    [DllImport(LibObjC)] private static extern nint objc_getClass(string name);
    [DllImport(LibObjC)] private static extern nint sel_registerName(string name);
    [DllImport(LibObjC)] private static extern nint class_replaceMethod(nint cls, nint sel, nint imp, string types);
    /// <summary>
    /// objc_msgSend is bound once per argument count. Each call site uses the overload that fits
    /// its selector, and every result is read as a pointer-sized integer.
    /// </summary>
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint sel);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint sel, nint arg);
    [DllImport(LibObjC, EntryPoint = "objc_msgSend")] private static extern nint Send(nint receiver, nint sel, nint arg1, nint arg2);

    /// <summary>
    /// Cdecl signature of an Objective-C method implementation: the receiver, the selector and the
    /// dragging info object.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint DraggingDelegate(nint self, nint cmd, nint sender);

    // Held in static fields so the function pointers handed to the runtime stay alive.
    private static DraggingDelegate? _enteredDelegate;
    private static DraggingDelegate? _exitedDelegate;
    private static DraggingDelegate? _performDelegate;

    private static Action<string[]>? _onFilesDropped;
    private static Action? _onDragOver;
    private static Action? _onDragLeave;
    private static ILogger? _logger;

    /// <summary>
    /// Hooks the web view class; calling it again only replaces the callbacks.
    /// </summary>
    public static void Enable(Action<string[]> onFilesDropped, Action? onDragOver = null, Action? onDragLeave = null, ILogger? logger = null)
    {
        _onFilesDropped = onFilesDropped;
        _onDragOver = onDragOver;
        _onDragLeave = onDragLeave;
        _logger = logger;

        // A set _performDelegate means the class is already hooked, so a repeat call only swaps
        // the callbacks stored above.
        if (_performDelegate != null)
            return;

        // If the class is missing, the delegates stay null, so a later call tries again.
        var webViewClass = objc_getClass("WKWebView");
        if (webViewClass == nint.Zero)
        {
            _logger?.ELog("[MacNativeDrop] WKWebView class not found.");
            return;
        }

        _enteredDelegate = DraggingEntered;
        _exitedDelegate = DraggingExited;
        _performDelegate = PerformDragOperation;
        // Type encodings: NSDragOperation (unsigned long) / void / BOOL, each taking self, _cmd and an id.
        class_replaceMethod(webViewClass, sel_registerName("draggingEntered:"), Marshal.GetFunctionPointerForDelegate(_enteredDelegate), "Q@:@");
        // draggingUpdated: shares the entered handler, so the copy operation is offered again
        // while the pointer moves.
        class_replaceMethod(webViewClass, sel_registerName("draggingUpdated:"), Marshal.GetFunctionPointerForDelegate(_enteredDelegate), "Q@:@");
        class_replaceMethod(webViewClass, sel_registerName("draggingExited:"), Marshal.GetFunctionPointerForDelegate(_exitedDelegate), "v@:@");
        class_replaceMethod(webViewClass, sel_registerName("performDragOperation:"), Marshal.GetFunctionPointerForDelegate(_performDelegate), "c@:@");
        _logger?.ILog("[MacNativeDrop] Drag-and-drop handlers attached to WKWebView.");
    }

    private static nint DraggingEntered(nint self, nint cmd, nint sender)
    {
        _onDragOver?.Invoke();
        return NSDragOperationCopy;
    }

    private static nint DraggingExited(nint self, nint cmd, nint sender)
    {
        _onDragLeave?.Invoke();
        return nint.Zero;
    }

    private static nint PerformDragOperation(nint self, nint cmd, nint sender)
    {
        try
        {
            var files = GetDroppedPaths(sender);
            _logger?.ILog($"[MacNativeDrop] {files.Length} file(s) dropped.");
            // Drag-leave fires before the drop callback, so drag-over state is cleared even when
            // no file paths were found.
            _onDragLeave?.Invoke();
            if (files.Length > 0)
                _onFilesDropped?.Invoke(files);
            // Returning 1 (YES) accepts the drop; returning 0 from the catch reports it as failed.
            return 1;
        }
        catch (Exception ex)
        {
            _logger?.ELog("[MacNativeDrop] Failed to read dropped files: " + ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// [[sender draggingPasteboard] readObjectsForClasses:@[NSURL.class] options:nil], keeping file URLs only
    /// </summary>
    private static string[] GetDroppedPaths(nint draggingInfo)
    {
        var pasteboard = Send(draggingInfo, sel_registerName("draggingPasteboard"));
        // A one-element array holding the NSURL class makes the pasteboard return URL objects. A
        // nil result means no files.
        var classes = Send(objc_getClass("NSArray"), sel_registerName("arrayWithObject:"), objc_getClass("NSURL"));
        var urls = Send(pasteboard, sel_registerName("readObjectsForClasses:options:"), classes, nint.Zero);
        if (urls == nint.Zero)
            return [];

        var paths = new List<string>();
        var count = (long)Send(urls, sel_registerName("count"));
        for (long i = 0; i < count; i++)
        {
            var url = Send(urls, sel_registerName("objectAtIndex:"), (nint)i);
            // URLs that are not file URLs are skipped. File paths are read as UTF-8 C strings, and
            // empty paths are dropped.
            if (Send(url, sel_registerName("isFileURL")) == 0)
                continue;
            var path = Marshal.PtrToStringUTF8(Send(Send(url, sel_registerName("path")), sel_registerName("UTF8String")));
            if (!string.IsNullOrEmpty(path))
                paths.Add(path);
        }
        return paths.ToArray();
    }
}
