using System.IO;
using System.Linq;

namespace SelbeZo
{
    // アプリケーション共通の定数
    static class Constants
    {
        // 一時コピー先フォルダ名（%TEMP%に末尾の区切り文字なしで連結する）
        public static readonly string TempFolderName = Path.DirectorySeparatorChar + "ATimportTmp";

        // Parasolidの拡張子
        public static readonly string[] ParasolidExtensions = { ".x_t", ".x_b", ".xmt_txt", ".xmt_bin" };

        // 3D中間ファイルの拡張子（Parasolid、IGES、STEP、STL）
        public static readonly string[] Supported3DExtensions = ParasolidExtensions.Concat(new[] { ".igs", ".iges", ".stp", ".step", ".stl" }).ToArray();

        // 2D中間ファイルの拡張子（DXF、DWG）
        public static readonly string[] Supported2DExtensions = { ".dxf", ".dwg" };

        // 自動インポートの対象（3D、2D、ZIP）
        public static readonly string[] SupportedExtensions = Supported3DExtensions.Concat(Supported2DExtensions).Concat(new[] { ".zip" }).ToArray();

        // ブラウザのダウンロード途中ファイルの拡張子
        public static readonly string[] TempExtension = { ".crdownload", ".part", ".partial", ".download", ".tmp" };
    }
}
