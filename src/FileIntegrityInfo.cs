namespace IntegrityCheckTool
{
    /// <summary>
    /// Expected state of one file: full path, size in bytes, file version and SHA-256 hash.
    /// </summary>
    internal sealed class FileIntegrityInfo
    {
        /// <summary>
        /// Size is an int, so only files up to int.MaxValue bytes can be described.
        /// </summary>
        public FileIntegrityInfo(string path, int size, string version, byte[] hash)
        {
            Path = path;
            Size = size;
            Version = version;
            Hash = hash;
        }

        public string Path { get; }
        public int Size { get; }
        public string Version { get; }
        /// <summary>
        /// Compared byte by byte with the SHA-256 of the file on disk.
        /// </summary>
        public byte[] Hash { get; }
    }
}
