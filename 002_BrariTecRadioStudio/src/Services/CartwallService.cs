/*
 * Keeps a fixed set of numbered jingle pads, slots 1 to slotCount, and stores them as an indented
 * JSON list. Load copies the saved name, file and colour onto slots that already exist. Each
 * editing method changes one pad and then saves the whole list.
 */
using System;
using Microsoft.Win32;
using BrariTecRadioStudio.Models;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace BrariTecRadioStudio.Services;

/// <summary>
/// Upravlja Cartwall padovima za jingle.
/// Čuva slotove (podrazumevano 12) u JSON fajlu.
/// </summary>
public sealed class CartwallService
{
    private readonly string _storageFile;
    private readonly List<CartwallPad> _pads = new();

    public CartwallService(string storageFile, int slotCount = 12)
    {
        _storageFile = storageFile;
        // Slots are numbered from 1. A slotCount of zero or less creates no pads, and every lookup
        // by slot then fails.
        for (int i = 1; i <= slotCount; i++)
        {
            _pads.Add(new CartwallPad { Slot = i, Name = $"Pad {i}" });
        }
    }

    public IReadOnlyList<CartwallPad> Pads => _pads;

    public void Load()
    {
        var path = StoragePathHelper.NormalizePath(_storageFile);
        if (!File.Exists(path)) return;
        try
        {
            var json = File.ReadAllText(path);
            var loaded = JsonSerializer.Deserialize<List<CartwallPad>>(json);
            if (loaded == null) return;
            // Saved pads whose slot is outside the built range are dropped, and slots missing from
            // the file keep their current values. A blank saved colour falls back to Plava.
            foreach (var pad in loaded)
            {
                var existing = _pads.Find(x => x.Slot == pad.Slot);
                if (existing != null)
                {
                    existing.Name = pad.Name;
                    existing.FilePath = pad.FilePath;
                    existing.ColorKey = string.IsNullOrWhiteSpace(pad.ColorKey)
                        ? "Plava"
                        : pad.ColorKey;
                }
            }
        }
        catch (Exception ex)
        {
            // Read and parse errors are not thrown; the path and the exception are handed to
            // AtomicFile.PreserveCorrupt.
            AtomicFile.PreserveCorrupt(path, ex);
        }
    }

    public void Save()
    {
        var path = StoragePathHelper.NormalizePath(_storageFile);
        StoragePathHelper.EnsureParentDirectory(path);
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(_pads, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Returns false for an unknown slot or for a file that does not exist at call time. Without a
    /// custom name the pad takes the file name without its extension, so C:\Jingles\intro.mp3
    /// becomes intro. The colour changes only when one is given.
    /// </summary>
    public bool Assign(int slot, string filePath, string? customName = null, string? colorKey = null)
    {
        var pad = _pads.Find(p => p.Slot == slot);
        if (pad == null || !File.Exists(filePath)) return false;
        pad.FilePath = filePath;
        pad.Name = string.IsNullOrWhiteSpace(customName)
            ? Path.GetFileNameWithoutExtension(filePath)
            : customName.Trim();
        if (!string.IsNullOrWhiteSpace(colorKey)) pad.ColorKey = colorKey;
        Save();
        return true;
    }

    public bool SetColor(int slot, string colorKey)
    {
        var pad = _pads.Find(p => p.Slot == slot);
        if (pad == null || string.IsNullOrWhiteSpace(colorKey)) return false;
        pad.ColorKey = colorKey.Trim();
        Save();
        return true;
    }

    /// <summary>
    /// Resets the pad to the constructor's name with colour Plava and an empty file, then saves.
    /// </summary>
    public bool Clear(int slot)
    {
        var pad = _pads.Find(p => p.Slot == slot);
        if (pad == null) return false;
        pad.FilePath = string.Empty;
        pad.Name = $"Pad {slot}";
        pad.ColorKey = "Plava";
        Save();
        return true;
    }
}
