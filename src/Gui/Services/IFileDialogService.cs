using System.Threading.Tasks;
using PelreZo.Flux.Models;
using Microsoft.AspNetCore.Components.Web;

namespace PelreZo.Flux.Gui.Services;

/// <summary>
/// Interface for file dialog service that wraps browser API calls
/// </summary>
public interface IFileDialogService
{
    /// <summary>
    /// Shows an open file dialog
    /// </summary>
    /// <param name="title">The title of the dialog (optional, for future use)</param>
    /// <param name="multiSelect">Whether to allow multiple file selection</param>
    /// <param name="startDirectory">The starting directory for the file dialog (not used by browser)</param>
    /// <param name="filters">File filters as tuples of (description, extensions array)</param>
    /// <returns>Array of selected file paths, or empty array if cancelled</returns>
    Task<string[]> ShowOpenFileDialogAsync(string title, bool multiSelect, string? startDirectory = null, params (string description, string[] extensions)[] filters);

    /// <summary>
    /// Shows a save file dialog
    /// </summary>
    /// <param name="title">The title of the dialog (optional, for future use)</param>
    /// <param name="defaultName">The default filename</param>
    /// <param name="startDirectory">The starting directory for the file dialog (not used by browser)</param>
    /// <param name="filters">File filters as tuples of (description, extensions array)</param>
    /// <returns>The selected file path, or null/empty if cancelled</returns>
    Task<string?> ShowSaveFileDialogAsync(string title, string defaultName, string? startDirectory = null, params (string description, string[] extensions)[] filters);

    /// <summary>
    /// Shows a folder browser dialog
    /// </summary>
    /// <param name="title">The title of the dialog (optional, for future use)</param>
    /// <param name="startDirectory">The starting directory for the folder browser</param>
    /// <returns>The selected folder path, or null/empty if cancelled</returns>
    Task<string?> ShowFolderSelectDialogAsync(string title, string? startDirectory = null);
}
