using System.Net.NetworkInformation;
using CfpLibrary.Parameters;
using Serilog;

namespace CfpLibrary.Utils;

/// <summary>
/// Manage loading and saving of settings to / from disk
/// </summary>
public class FileManager
{
    private readonly string _contentRootPath;

    public FileManager(string contentRootPath)
    {
        _contentRootPath = contentRootPath;
    }
    
    /// <summary>
    /// Load a file 
    /// </summary>
    /// <param name="fileId">Which file to load</param>
    /// <param name="parameters">Parameter list to load into</param>
    /// <returns>True if the file was found and loaded, false otherwise</returns>
    public async Task<bool> RecallSettings(FileId fileId, IReadOnlyList<OwnedParameter> parameters)
    {
        // Returns false without touching the parameter list when the file is missing, so callers
        // keep their current values.
        string filename = GetFileName(fileId);
        if (!File.Exists(filename))
        {
            Log.Warning("FileId {FileId}: File {FileName} does not exist", fileId, filename);
            return false;
        }
        
        await using (var stream = File.OpenRead(filename))
        {
            await ParameterStore.Load(stream, parameters);
        }
        Log.Information("FileId {FileId}: Loaded from {FileName}", fileId, filename);
        return true;
    }
    
    /// <summary>
    /// Saves parameters to the given file
    /// </summary>
    /// <param name="fileId">Which file to write</param>
    /// <param name="parameters">Parameters to write</param>
    public async Task SaveSettings(FileId fileId, IReadOnlyList<OwnedParameter> parameters)
    {
        // Files sit one directory above the content root, so all three share one folder.
        string filename = GetFileName(fileId);
        
        // File.Create truncates an existing file, so a failed save can leave the previous settings
        // lost.
        await using (var of = File.Create(filename))
        {
            // The leading "; Saved as" line records which slot wrote the file.
            ParameterStore.Save(of, new [] { $"; Saved as {fileId}" }, parameters);
        }

        Log.Information("FileId {FileId}: Saved to {FileName}", fileId, filename);
    }

    /// <summary>
    /// Each FileId maps to one fixed file name; any other enum value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private string GetFileName(FileId fileId)
    {
        // For now, just return a pretty basic filename.  Later
        // on, might be extended to place more than one file.
        return fileId switch
        {
            FileId.Factory => Path.Combine(_contentRootPath, "..", "factory.params"),
            FileId.Memory1 => Path.Combine(_contentRootPath, "..", "memory1.params"),
            FileId.Memory2 => Path.Combine(_contentRootPath, "..", "memory2.params"),
            _ => throw new ArgumentOutOfRangeException(nameof(fileId), fileId, null)
        };
    }

    /// <summary>
    /// Copies the stream as given, with no parsing, into the slot's file, replacing its contents.
    /// </summary>
    public async Task SaveFile(FileId fileId, Stream source)
    {
        string filename = GetFileName(fileId);
        await using var destination = File.Create(filename);
        await source.CopyToAsync(destination);
    }
}
