// iCAD .NET API (sxnet.dll) の代替スタブ。
// iCAD本体はこの環境では入手できないため、SelbeZoのコードが動くように
// 開いているモデルとウィンドウをメモリ上で管理するだけの簡易版。
// CADに作用する呼び出しは「sxnet: 操作 対象」の1行を標準出力に書く。
// Windows上では本物の sxnet.dll に置き換えて使う。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace sxnet
{
    public class SxException : Exception
    {
        public SxException(string message) : base(message) { }
    }

    public class SxPos
    {
    }

    public class SxInfLayer
    {
        public int no;
        public string name;
    }

    public class SxInfWindow
    {
        public object vs;
        public object wf;
    }

    public class SxInfModel
    {
        public string name;
        public string path;
    }

    public static class SxSys
    {
        internal static readonly List<SxModel> Models = new List<SxModel>();
        internal static SxModel Active;
        private static readonly Dictionary<int, string> _layers = new Dictionary<int, string>();

        public static int Port { get; private set; }

        internal static void Log(string message)
        {
            Console.WriteLine("sxnet: " + message);
        }

        /// <summary>通信の初期化（ポート番号を記録するだけで通信はしない）</summary>
        public static void init(int port)
        {
            Port = port;
            Models.Clear();
            _layers.Clear();
            var dir = getDir();
            var main = new SxModel(dir, "MAIN", false);
            main.path = Path.Combine(dir, "MAIN.icd");
            Models.Add(main);
            Active = main;
            Log($"init {port}");
        }

        /// <summary>iCADのフォルダ（環境変数ICADDIR）</summary>
        public static string getDir()
        {
            return Environment.GetEnvironmentVariable("ICADDIR") ?? "";
        }

        public static SxInfLayer[] getInfLayer()
        {
            return Enumerable.Range(0, 256)
                .Select(no => new SxInfLayer { no = no, name = _layers.TryGetValue(no, out var n) ? n : "" })
                .ToArray();
        }

        public static void setLayerName(int no, string name)
        {
            _layers[no] = name;
            Log($"setLayerName {no} {name}");
        }
    }

    public class SxWindow
    {
        internal readonly SxModel Model;

        internal SxWindow(SxModel model)
        {
            Model = model;
        }

        public static SxWindow getActive()
        {
            return SxSys.Active?.getWindow();
        }

        public SxInfWindow getInf()
        {
            return Model.Is2D ? new SxInfWindow { vs = Model.name } : new SxInfWindow { wf = Model.name };
        }

        public void setDim(bool dim)
        {
            SxSys.Log($"setDim {dim}");
        }

        public void setActive()
        {
            if (!SxSys.Models.Contains(Model))
                throw new SxException("ウィンドウは閉じられています。");
            SxSys.Active = Model;
            SxSys.Log($"setActive {Model.name}");
        }

        public void close()
        {
            SxSys.Models.Remove(Model);
            if (SxSys.Active == Model)
                SxSys.Active = SxSys.Models.LastOrDefault();
            SxSys.Log($"close {Model.name}");
        }
    }

    public class SxModel
    {
        internal readonly string dir;
        internal readonly string name;
        internal readonly bool Is2D;
        internal string path = "";
        internal readonly List<string> Parts = new List<string>();
        private readonly SxWindow _window;

        internal SxModel(string dir, string name, bool is2D)
        {
            this.dir = dir;
            this.name = name;
            Is2D = is2D;
            _window = new SxWindow(this);
        }

        public static SxModel getActive()
        {
            return SxSys.Active;
        }

        /// <summary>フォルダと名前で開いているモデルを探す（なければnull）</summary>
        public static SxModel getModel(string dir, string name)
        {
            return SxSys.Models.FirstOrDefault(m =>
                string.Equals(Path.GetFullPath(m.dir), Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase) &&
                string.Equals(m.name, name, StringComparison.OrdinalIgnoreCase));
        }

        public SxInfModel getInf()
        {
            return new SxInfModel { name = name, path = path };
        }

        /// <summary>モデルを「名前.icd」として指定フォルダに保存する</summary>
        public void save(string dir, string name, string comment, int mode, int option)
        {
            var file = Path.Combine(dir, this.name + ".icd");
            File.WriteAllText(file, "iCAD model " + this.name + Environment.NewLine + string.Join(Environment.NewLine, Parts));
            path = file;
            SxSys.Log($"save {file}");
        }

        public SxWindow getWindow()
        {
            return _window;
        }

        public void setActive()
        {
            _window.setActive();
        }
    }

    public class SxFileModel
    {
        private readonly string _fullPath;

        public SxFileModel(string fullPath)
        {
            _fullPath = fullPath;
        }

        public SxFileModel(string dir, string fileName) : this(Path.Combine(dir, fileName))
        {
        }

        public string getDir()
        {
            return Path.GetDirectoryName(_fullPath);
        }

        public string getFileNameNoExt()
        {
            return Path.GetFileNameWithoutExtension(_fullPath);
        }

        internal string FullPath => _fullPath;

        /// <summary>ファイルを新しいモデルとして開く（.icd以外は未保存のモデルになる）</summary>
        public SxModel open(bool activate)
        {
            if (!File.Exists(_fullPath))
                throw new SxException("ファイルが見つかりません: " + _fullPath);
            var ext = Path.GetExtension(_fullPath).ToLowerInvariant();
            var model = new SxModel(getDir(), getFileNameNoExt(), ext == ".dxf" || ext == ".dwg");
            if (ext == ".icd")
                model.path = _fullPath;
            SxSys.Models.Add(model);
            if (activate)
                SxSys.Active = model;
            SxSys.Log($"open {_fullPath}");
            return model;
        }
    }

    public static class SxEntPart
    {
        /// <summary>ファイルをパーツとしてアクティブなモデルに配置する</summary>
        public static void put(SxFileModel fileModel, bool link, SxPos pos, double x, double y, double rot)
        {
            if (SxSys.Active == null)
                throw new SxException("アクティブなモデルがありません。");
            if (!File.Exists(fileModel.FullPath))
                throw new SxException("ファイルが見つかりません: " + fileModel.FullPath);
            SxSys.Active.Parts.Add(fileModel.FullPath);
            SxSys.Log($"put {fileModel.FullPath} -> {SxSys.Active.name}");
        }
    }
}
