/*
 * Writes the text to a sibling .tmp file, then swaps it over the target, so a failed write leaves
 * any existing target untouched.
 */
using System.IO;

namespace RaftNavigator {
    public static class AtomicFile {
        public static bool Write(string path, string contents) {
            try {
                File.WriteAllText(path + ".tmp", contents);
                if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
                else File.Move(path + ".tmp", path);
                return true;
            } catch (IOException) { return false; }
        }
    }
}
