/*
 * Routes native OLE drag-and-drop on Windows into managed callbacks. Enable stores the callbacks
 * and logger in static fields and initialises OLE. It then finds a window to hook: the first
 * visible top-level window of the calling thread, or else the process's main window handle. One
 * shared OleDropTarget is registered on that window and on every descendant whose class name
 * matches either of two listed render-window classes. The target turns OLE enter, leave and drop
 * calls into the stored callbacks. On a drop it extracts paths, first from CF_HDROP and then from
 * any advertised format holding a Unicode string that names an existing file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Collections.Generic;
using PelreZo.Flux.Interfaces;

namespace PelreZo.Flux.Helpers.FileDropHandlers;

public static class WindowsNativeDrop
{
    private const int S_OK = 0;
    private const uint DROPEFFECT_NONE = 0;
    /// <summary>
    /// Every callback reports copy as the effect, whatever the key state or the data offered.
    /// </summary>
    private const uint DROPEFFECT_COPY = 1;

    #region Interops & COM Interfaces

    [DllImport("ole32.dll")]
    private static extern int OleInitialize(IntPtr pvReserved);

    [DllImport("ole32.dll")]
    private static extern int RegisterDragDrop(IntPtr hwnd, IDropTarget pDropTarget);

    [DllImport("ole32.dll")]
    private static extern int RevokeDragDrop(IntPtr hwnd);

    [DllImport("ole32.dll")]
    private static extern void ReleaseStgMedium(ref STGMEDIUM pmedium);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern uint DragQueryFile(IntPtr hDrop, uint iFile, StringBuilder? lpszFile, uint cch);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr hWndParent, EnumChildDelegate lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll")]
    private static extern bool EnumThreadWindows(uint dwThreadId, EnumThreadDelegate lpfn, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    private delegate bool EnumChildDelegate(IntPtr hWnd, IntPtr lParam);
    private delegate bool EnumThreadDelegate(IntPtr hWnd, IntPtr lParam);

    private struct POINT
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// COM calls these methods by vtable slot, so their order must stay DragEnter, DragOver,
    /// DragLeave, Drop. PreserveSig makes each return its HRESULT directly.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000122-0000-0000-C000-000000000046")]
    private interface IDropTarget
    {
        [PreserveSig]
        int DragEnter([In] IDataObject pDataObj, [In] uint grfKeyState, [In] POINT pt, [In, Out] ref uint pdwEffect);

        [PreserveSig]
        int DragOver([In] uint grfKeyState, [In] POINT pt, [In, Out] ref uint pdwEffect);

        [PreserveSig]
        int DragLeave();

        [PreserveSig]
        int Drop([In] IDataObject pDataObj, [In] uint grfKeyState, [In] POINT pt, [In, Out] ref uint pdwEffect);
    }
    #endregion

    #region Managed OLE Implementations
    /// <summary>
    /// One instance is shared by every registered window. The drag flag therefore tracks the drag
    /// across all of them, not per window.
    /// </summary>
    private class OleDropTarget : IDropTarget
    {
        private readonly Action _onDragOver;
        private readonly Action _onDragLeave;
        private readonly Action<string[]> _onDrop;
        /// <summary>
        /// Ensures the enter and leave callbacks fire once per transition, even if OLE repeats
        /// DragEnter or DragLeave.
        /// </summary>
        private bool _isDraggingOver;

        public OleDropTarget(Action onDragOver, Action onDragLeave, Action<string[]> onDrop)
        {
            _onDragOver = onDragOver;
            _onDragLeave = onDragLeave;
            _onDrop = onDrop;
        }

        public int DragEnter(IDataObject pDataObj, uint grfKeyState, POINT pt, ref uint pdwEffect)
        {
            // Copy is accepted on entry before the data is inspected, so any drag shows as
            // droppable.
            pdwEffect = DROPEFFECT_COPY;
            if (!_isDraggingOver)
            {
                _isDraggingOver = true; // Must set directly here
                _onDragOver();
            }
            return S_OK;
        }

        public int DragOver(uint grfKeyState, POINT pt, ref uint pdwEffect)
        {
            pdwEffect = DROPEFFECT_COPY;
            return S_OK;
        }

        public int DragLeave()
        {
            if (_isDraggingOver)
            {
                _isDraggingOver = false; // Must set directly here
                _onDragLeave();
            }
            return S_OK;
        }

        public int Drop(IDataObject pDataObj, uint grfKeyState, POINT pt, ref uint pdwEffect)
        {
            // Reset the drag state first, before extracting the dropped files
            _isDraggingOver = false;
            // OLE calls Drop in place of DragLeave, so the leave callback has to be raised here.
            // It is raised unconditionally, even if the flag was already false.
            _onDragLeave();

            pdwEffect = DROPEFFECT_COPY;
            List<string> paths = ExtractFilesFromDataObject(pDataObj);
            _logger?.ILog($"[Windows Drop] OnDrop extracted {paths.Count} file(s).");

            // When nothing usable was extracted, the drop callback is skipped, but the drop is
            // still acknowledged with S_OK and a copy effect.
            if (paths.Count > 0)
            {
                _onDrop(paths.ToArray());
            }
            return S_OK;
        }

        /// <summary>
        /// Extracts file paths from any of the clipboard formats the data object advertises
        /// </summary>
        private static List<string> ExtractFilesFromDataObject(IDataObject dataObject)
        {
            var paths = new List<string>();
            // Guards against a null data object, returning an empty list.
            if (dataObject == null)
                return paths;

            // 1. ATTEMPT STANDARD CF_HDROP FIRST
            paths = TryExtractCFHDrop(dataObject, 15); // CF_HDROP == 15
            if (paths.Count > 0)
                return paths;

            // 2. DYNAMIC ENUMERATION LOOP over every advertised format
            try
            {
                // Reached only when the standard CF_HDROP format yielded nothing. Each advertised
                // format is tried first as an HDROP (when it is CF_HDROP) and then as a Unicode path.
                IEnumFORMATETC? enumerator = dataObject.EnumFormatEtc(DATADIR.DATADIR_GET);
                if (enumerator != null)
                {
                    // Length-one arrays make Next fetch one format at a time.
                    FORMATETC[] formats = new FORMATETC[1];
                    int[] fetched = new int[1];

                    // The loop ends when Next returns anything but S_OK, which happens once the
                    // formats are exhausted, or when it fetches nothing.
                    while (enumerator.Next(1, formats, fetched) == S_OK && fetched[0] > 0)
                    {
                        short cfFormat = formats[0].cfFormat;

                        // Try handling this advertised format as CF_HDROP; only that format holds
                        // a file-drop structure.
                        var hdropPaths = cfFormat == 15 ? TryExtractCFHDrop(dataObject, cfFormat) : new List<string>();
                        if (hdropPaths.Count > 0)
                        {
                            paths.AddRange(hdropPaths);
                            // The first format that yields any path wins, and later formats are
                            // not examined.
                            break;
                        }

                        // Try handling this advertised format as raw Unicode Text Path
                        var textPath = TryExtractUnicodePath(dataObject, cfFormat);
                        if (!string.IsNullOrEmpty(textPath))
                        {
                            paths.Add(textPath);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here leaves the list empty, because paths are added only
                // immediately before a break.
                _logger?.WLog($"[Windows Drop] Format enumeration exception: {ex.Message}");
            }

            return paths;
        }

        private static List<string> TryExtractCFHDrop(IDataObject dataObject, short cfFormat)
        {
            var paths = new List<string>();
            // Requests the whole content (lindex -1) delivered in global memory.
            var format = new FORMATETC
            {
                cfFormat = cfFormat,
                ptd = IntPtr.Zero,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = TYMED.TYMED_HGLOBAL
            };

            try
            {
                // The ComTypes IDataObject.GetData throws when the format is unavailable. The
                // empty catch below turns that into an empty list.
                dataObject.GetData(ref format, out var medium);
                if (medium.unionmember != IntPtr.Zero)
                {
                    IntPtr hDrop = medium.unionmember;
                    // Passing uint.MaxValue as the index makes DragQueryFile return the number of
                    // files instead of a name.
                    uint fileCount = DragQueryFile(hDrop, uint.MaxValue, null, 0);
                    for (uint i = 0; i < fileCount; i++)
                    {
                        // With a null buffer, DragQueryFile returns the name's length in
                        // characters, excluding the terminator. For "C:\a.mp4" it returns 8, so
                        // the buffer gets 9.
                        uint requiredLength = DragQueryFile(hDrop, i, null, 0);
                        if (requiredLength > 0)
                        {
                            StringBuilder sb = new StringBuilder((int)requiredLength + 1);
                            DragQueryFile(hDrop, i, sb, (uint)sb.Capacity);
                            paths.Add(sb.ToString());
                        }
                    }
                }
                // The medium is released only after all names have been copied into managed
                // strings.
                ReleaseStgMedium(ref medium);
            }
            catch { }
            return paths;
        }

        private static string? TryExtractUnicodePath(IDataObject dataObject, short cfFormat)
        {
            var format = new FORMATETC
            {
                cfFormat = cfFormat,
                ptd = IntPtr.Zero,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = -1,
                tymed = TYMED.TYMED_HGLOBAL
            };

            try
            {
                dataObject.GetData(ref format, out var medium);
                if (medium.unionmember != IntPtr.Zero)
                {
                    // The string is copied into managed memory before the medium is released
                    // below.
                    string? unicodeStr = Marshal.PtrToStringUni(medium.unionmember);
                    ReleaseStgMedium(ref medium);
                    // Ordinary dragged text is rejected unless it is the path of an existing file.
                    // File.Exists is false for directories, so a folder is accepted only through
                    // CF_HDROP.
                    if (!string.IsNullOrWhiteSpace(unicodeStr) && File.Exists(unicodeStr))
                    {
                        return unicodeStr;
                    }
                }
            }
            catch { }
            return null;
        }
    }
    #endregion

    /// <summary>
    /// These fields are overwritten by each Enable call. The target's lambdas read them at call
    /// time, so they always invoke the latest callbacks and logger.
    /// </summary>
    private static Action<string[]>? _onFilesDropped;
    private static Action? _onDragOver;
    private static Action? _onDragLeave;
    /// <summary>
    /// Holds the single drop target that every hooked window is registered with.
    /// </summary>
    private static OleDropTarget? _dropTarget;
    private static ILogger? _logger;

    public static void Enable(Action<string[]> onFilesDropped, Action? onDragOver = null, Action? onDragLeave = null, ILogger? logger = null)
    {
        _onFilesDropped = onFilesDropped;
        _onDragOver = onDragOver;
        _onDragLeave = onDragLeave;
        _logger = logger;

        _logger?.ILog("[Windows Drop] Initializing OLE Drag-and-Drop...");
        // OLE is initialised on the calling thread before any RegisterDragDrop call, since
        // registration needs it.
        OleInitialize(IntPtr.Zero);

        IntPtr mainHwnd = FindMainWindowHandle();
        if (mainHwnd == IntPtr.Zero)
        {
            _logger?.ELog("[Windows Drop] Error: Could not locate main window HWND.");
            return;
        }

        var targetHwnds = FindAllTargetHwnds(mainHwnd);
        _logger?.ILog($"[Windows Drop] Found {targetHwnds.Count} window target(s) for OLE hook.");

        // The lambdas wrap the optional callbacks, so a null drag-over or drag-leave callback
        // becomes a no-op.
        _dropTarget = new OleDropTarget(
            onDragOver: () => _onDragOver?.Invoke(),
            onDragLeave: () => _onDragLeave?.Invoke(),
            onDrop: (files) => _onFilesDropped?.Invoke(files)
        );

        foreach (var hwnd in targetHwnds)
        {
            // Removes any target already registered for the window, such as the host's own or one
            // from an earlier Enable. RegisterDragDrop fails on a window that already has one.
            RevokeDragDrop(hwnd);

            int hr = RegisterDragDrop(hwnd, _dropTarget);
            if (hr == S_OK)
            {
                _logger?.ILog($"[Windows Drop] Successfully registered IDropTarget for HWND 0x{hwnd:X}!");
            }
            else
            {
                // A failed registration is logged, and the remaining windows are still attempted.
                _logger?.WLog($"[Windows Drop] Failed to register IDropTarget on HWND 0x{hwnd:X} (HRESULT: 0x{hr:X8})");
            }
        }
    }

    private static List<IntPtr> FindAllTargetHwnds(IntPtr mainHwnd)
    {
        // The main window is always hooked, whether or not any child matches.
        var hwnds = new List<IntPtr> { mainHwnd };

        // EnumChildWindows visits all descendants, not only direct children. Returning true keeps
        // the enumeration going.
        EnumChildWindows(mainHwnd, (childHwnd, lParam) =>
        {
            StringBuilder className = new StringBuilder(256);
            GetClassName(childHwnd, className, className.Capacity);
            string classStr = className.ToString();

            // Substring matching also catches class names that merely contain either listed name.
            if (classStr.Contains("Chrome_RenderWidgetHostHWND") || classStr.Contains("Intermediate D3D Window"))
            {
                hwnds.Add(childHwnd);
            }
            return true;
        }, IntPtr.Zero);

        return hwnds;
    }

    private static IntPtr FindMainWindowHandle()
    {
        IntPtr foundHwnd = IntPtr.Zero;

        // Enumerates only top-level windows owned by the calling thread.
        // AppDomain.GetCurrentThreadId returns the native thread id this call expects.
        EnumThreadWindows((uint)AppDomain.GetCurrentThreadId(), (hWnd, lParam) =>
        {
            if (IsWindowVisible(hWnd))
            {
                foundHwnd = hWnd;
                // Returning false stops the enumeration, so the first visible window in
                // enumeration order is chosen.
                return false;
            }
            return true;
        }, IntPtr.Zero);

        if (foundHwnd == IntPtr.Zero)
        {
            // Covers the case where the calling thread owns no visible window. If this handle is
            // also zero, Enable logs an error and registers nothing.
            return Process.GetCurrentProcess().MainWindowHandle;
        }

        return foundHwnd;
    }
}
