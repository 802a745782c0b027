/*
 * Thin wrappers over the sxnet API: each builds an SxFileModel from a folder and name plus
 * extension, then opens it or places it as a part.
 */
using sxnet;

namespace SelbeZo
{
    // iCADへの読み込み操作
    class ICADmacro
    {
        // Parasolidファイルを新しいモデルとして開き、アクティブにする
        public void ParaIn(string folder, string name, string ext)
        {
            new SxFileModel(folder, name + ext).open(true);
        }

        // ファイルをパーツとしてアクティブなモデルに配置する
        public void PartsPlace(string folder, string name, string ext)
        {
            SxEntPart.put(new SxFileModel(folder, name + ext), false, new SxPos(), 0, 0, 0);
        }
    }
}
