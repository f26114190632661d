/*
 * Returns the given path if nothing exists there, otherwise the first free numbered variant in the
 * same folder.
 */
namespace ZalveLix
{
    public static partial class V
    {
        /// <summary>
        /// 文件已存在时，在同一目录下取一个未被占用的名字：name (1).ext、name (2).ext ...
        /// </summary>
        public static string FileRename(string path)
        {
            if (!File.Exists(path))
            {
                return path;
            }

            var dir = Path.GetDirectoryName(path) ?? "";
            var name = Path.GetFileNameWithoutExtension(path);
            var ext = Path.GetExtension(path);
            // The counter has no upper bound. Example: if report.txt is taken, the loop tries
            // "report (1).txt", then "report (2).txt", and so on until a name is free.
            for (int i = 1; ; i++)
            {
                var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
                if (!File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }
    }
}
