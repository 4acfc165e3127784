/*
 * Finds the installed Raft bridge mod package and replaces it when a release manifest offers a
 * newer version. Update calls Find, which tries the saved location and then running Raft
 * processes. It compares the release against the version read from the package's modinfo.json
 * before downloading and installing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace RaftNavigator.Desktop;
public static class BridgeInstallation {
  static string LocationFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RaftNavigatorData", "bridge-installation.txt");
  /// <summary>
  /// A path is accepted only if it names RaftNavigatorBridge.rmod inside a folder named mods whose
  /// parent holds Raft.exe. Any exception from path handling yields false.
  /// </summary>
  public static bool IsValidPath(string path) { try { return Path.GetFileName(path) is "RaftNavigatorBridge.rmod" && Directory.GetParent(path)?.Name is "mods" && File.Exists(path) && File.Exists(Path.Combine(Directory.GetParent(path)!.Parent!.FullName, "Raft.exe")); } catch { return false; } }
  /// <summary>
  /// A missing modinfo.json entry, or one over 64 KiB, is rejected before parsing. A missing
  /// version property throws.
  /// </summary>
  public static string Version(string path) { using var archive=ZipFile.OpenRead(path); var entry=archive.GetEntry("modinfo.json"); if(entry is null || entry.Length>65536) throw new IOException("Invalid bridge package metadata."); using var s=entry.Open(); using var json=JsonDocument.Parse(s); return json.RootElement.GetProperty("version").GetString()!; }
  /// <summary>
  /// Prefers the saved location; otherwise inspects running Raft processes, skipping ones whose
  /// module cannot be read, and saves the first valid path; every listed process is disposed.
  /// </summary>
  static string? Find() { if (File.Exists(LocationFile)) { var saved=File.ReadAllText(LocationFile).Trim(); if (IsValidPath(saved)) return saved; } string? found=null; foreach(var process in Process.GetProcessesByName("Raft")) using(process) try { if (found is not null) continue; var path=Path.Combine(Path.GetDirectoryName(process.MainModule!.FileName)!, "mods", "RaftNavigatorBridge.rmod"); if (IsValidPath(path)) { File.WriteAllText(LocationFile,path); found=path; } } catch (System.ComponentModel.Win32Exception) { } catch (InvalidOperationException) { } return found; }
  /// <summary>
  /// An empty string means nothing was installed, either because no bridge was found or because the
  /// release is not newer.
  /// </summary>
  public static string Update(ReleaseManifest release) { var path=Find(); if (path is null || !UpdateSecurity.IsNewer(release.Version, Version(path))) return ""; UpdateFiles.Install(path, UpdateTransport.Download(release.Bridge.Url, release.Bridge.Bytes), release.Bridge); return "Bridge "+release.Version+" installed · reload it in F9 to activate"; }
}
