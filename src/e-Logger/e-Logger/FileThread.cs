/*
 * Moves a finished temp sample file to the output folder on a background thread. Each call first
 * waits for the previously started move, so moves run one at a time in call order and the caller
 * only blocks while an earlier move is still running.
 */
using System;
using System.Threading;
using System.Windows;

namespace e_Logger
{
    /// <summary>
    /// 汎用ファイル処理クラス
    /// </summary>
    public class FileThread
    {
        /// <summary>
        /// Only the most recent thread is kept; Join on it is what serialises the moves.
        /// </summary>
        volatile Thread _Thread;                                          // 生成したスレッドのインスタンス

        String _Path;
        String _FileName;

        public void FileCreate(string strPath, string strFileName)
        {
            _Path = strPath;
            _FileName = strFileName;

            // スレッドの終了を待つ
            if (null != _Thread) { _Thread.Join(); }

            // スレッドを生成
            _Thread = new Thread(Create);
            // スレッドを開始
            _Thread.Start();
        }

        // スレッド
        private void Create()
        {
            // Tempファイルを出力フォルダへ移動
            FileManager.FileCreateFinish(_Path, _FileName);
        }
    }
}
