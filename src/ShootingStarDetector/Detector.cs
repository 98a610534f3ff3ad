/*
 * Finds shooting stars by comparing neighbouring JPEG frames. DetectStart gathers .jpg files from
 * SrcPath, and from its subfolders when Recursive is set, orders them by last write time, and
 * starts up to four worker threads. Each worker takes the next pair of neighbouring frames from a
 * shared index under lock(this). It passes both frames, the mask and the thresholds to the native
 * DetectDifference routine, which writes a result PNG into DstPath, then reports detections and
 * errors. Observers receive the parameters, progress, detections and completion, and AbortProcess
 * raises a flag that workers check before taking each pair.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using ShootingStarDetector.Properties;


namespace ShootingStarDetector
{
    /// <summary>
    /// 流星検出を行うクラス
    /// </summary>
    class Detector
    {
        /// <summary>
        /// detectDifferenceの返り値が流れ星が存在しないを表すとき
        /// </summary>
        private const int D_NOT_DETECTED = 0;

        /// <summary>
        /// detectDifferenceの返り値が流れ星が存在するを表すとき
        /// </summary>
        private const int D_DETECTED = 1;

        /// <summary>
        /// detectDifferenceの返り値が不明なエラーを表すとき
        /// </summary>
        private const int D_UNKNOWN_ERROR = -1;

        /// <summary>
        /// detectDifferenceの返り値が入力ファイルのオープンに失敗したを表すとき
        /// </summary>
        private const int D_INFILE_CANNOT_OPEN = -2;

        /// <summary>
        /// detectDifferenceの返り値が出力ファイルのオープンに失敗したを表すとき
        /// </summary>
        private const int D_OUTFILE_CANNOT_OPEN = -3;

        /// <summary>
        /// マルチスレッド処理で使用するスレッド数の最大値
        /// </summary>
        private const int MAX_THREADS_COUNT = 4;

        /// <summary>
        /// 輝度の2値化の閾値の最小値
        /// </summary>
        private const double MIN_BINARY_THRESHOLD = 0;

        /// <summary>
        /// 輝度の2値化の閾値の最大値
        /// </summary>
        private const double MAX_BINARY_THRESHOLD = 100;

        /// <summary>
        /// 流れ星の面積比の閾値の最小値
        /// </summary>
        private const double MIN_AREA_THRESHOLD = 0;

        /// <summary>
        /// 流れ星の面積比の閾値の最大値
        /// </summary>
        private const double MAX_AREA_THRESHOLD = 1;

        /// <summary>
        /// 流れ星の最大縦横比の閾値の最小値
        /// </summary>
        private const double MIN_ASPECT_RATIO_THRESHOLD = 0;

        /// <summary>
        /// 流れ星の最大縦横比の閾値の最大値
        /// </summary>
        private const double MAX_ASPECT_RATIO_THRESHOLD = 1;

        /// <summary>
        /// DLLの関数detectDifferenceの呼び出し
        /// </summary>
        /// <param name="file1">ベースとなる画像ファイル。動画ファイルから取り出したフレーム画像。</param>
        /// <param name="file2">チェック対象となる画像ファイル。フレーム画像。</param>
        /// <param name="mask_file">差分画像に対してかけるマスク画像。</param>
        /// <param name="result_file">差分画像。流れ星が存在した場合はこのファイル内に流れ星の軌跡が出力される。</param>
        /// <param name="opt">検出に用いる閾値。</param>
        [DllImport("DetectorDLL", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern Int32 DetectDifference(string file1, string file2, string mask_file, string result_file, ref DetectOptions opt);

        /// <summary>
        /// 感度設定のレベル。1～10。
        /// </summary>
        private int sensitivity;

        /// <summary>
        /// 輝度の2値化の閾値
        /// </summary>
        private double binaryThreshold;

        /// <summary>
        /// 流れ星の面積比の閾値
        /// </summary>
        private double areaThreshold;

        /// <summary>
        /// 流れ星の縦横比の閾値
        /// </summary>
        private double aspectRatioThreshold;

        /// <summary>
        /// 処理対象とする動画フォルダへのパス
        /// </summary>
        private string srcPath;

        /// <summary>
        /// 出力先フォルダパス
        /// </summary>
        private string dstPath;

        /// <summary>
        /// マスク画像ファイルへのパス
        /// </summary>
        private string maskFile;

        /// <summary>
        /// 指定されたフォルダの下にあるフォルダを再帰的に探すか
        /// 指定されたフォルダのみ探すならfalse
        /// </summary>
        private bool recursive;

        /// <summary>
        /// 検出結果画像のファイル名に付加する文字列
        /// </summary>
        private string resultFilePrefix;

        /// <summary>
        /// CPU上のコア数
        /// </summary>
        private int processorCount;

        /// <summary>
        /// このインスタンス内で生成しているスレッドの数
        /// </summary>
        private int threadsCount;

        /// <summary>
        /// フレーム画像が入ったファイルへのパス
        /// </summary>
        private SortedList<DateTime, string> imageFiles;

        /// <summary>
        /// Number of frame pairs to compare, set by PickImageFiles only after a whole scan
        /// succeeds.
        /// </summary>
        private int totalFilesCount;

        /// <summary>
        /// Index of the next pair to hand out, read and advanced under lock(this) in GetNextFiles;
        /// it counts pairs given to workers, so progress runs ahead of finished comparisons.
        /// </summary>
        private int checkedFilesCount;

        /// <summary>
        /// The Notify methods walk this list under lock(this) on whichever worker thread reached
        /// the event, so their callbacks never overlap.
        /// </summary>
        private List<IDetectorObserver> observers;

        /// <summary>
        /// One slot per worker; CheckComplete nulls the calling thread's slot and treats the run as
        /// finished once no slot holds a live thread.
        /// </summary>
        private Thread[] threads;

        /// <summary>
        /// Passed by reference to every native call and filled once per run in DetectStart, so
        /// threshold changes made during a run do not reach the workers.
        /// </summary>
        private DetectOptions opt;

        /// <summary>
        /// Set by AbortProcess and checked by each worker before it takes a pair; a pair already
        /// inside the native call still finishes.
        /// </summary>
        private bool abortRequest;

        /// <summary>
        /// True only when the run ended through the abort branch of DetectProcess; reset at each
        /// DetectStart.
        /// </summary>
        private bool aborted;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Detector()
        {
            // Defaults are the lowest binarization threshold and the largest area ratio;
            // aspectRatioThreshold and sensitivity stay 0 until set.
            binaryThreshold = MIN_BINARY_THRESHOLD;
            areaThreshold = MAX_AREA_THRESHOLD;
            totalFilesCount = checkedFilesCount = 0;
            threadsCount = 0;
            processorCount = Environment.ProcessorCount;
            observers = new List<IDetectorObserver>();
            imageFiles = new SortedList<DateTime, string>();
            abortRequest = false;
            aborted = false;
        }

        /// <summary>
        /// 流れ星の検出を行う。
        /// </summary>
        public void DetectStart()
        {
            // 動作遷移
            abortRequest = false;
            aborted = false;

            // Restarting the pair index lets the same instance run again after an earlier run.
            checkedFilesCount = 0;

            // 閾値をオプションに適応
            opt.binary_th = binaryThreshold;
            opt.S_th = areaThreshold;
            opt.aspect_th = aspectRatioThreshold;

            // Observers get the thresholds actually in use, after the property setters have
            // range-checked them.
            foreach(IDetectorObserver observer in observers)
            {
                observer.UpdateParams(aspectRatioThreshold, areaThreshold, binaryThreshold);
            }


            // Rebuilds imageFiles and totalFilesCount; an error while reading a folder propagates
            // from here before any worker starts.
            PickImageFiles(srcPath);


            // 検出に用いるスレッド数を決定
            threadsCount = Math.Min(Math.Min(processorCount, MAX_THREADS_COUNT), totalFilesCount);

            // The thread count above is the smallest of cores, MAX_THREADS_COUNT and pairs: 8
            // cores and 10 pairs give 4 threads, 2 cores give 2, and 3 pairs on 8 cores give 3, so
            // no worker starts without a pair.
            threads = new Thread[threadsCount];

            // 初回の進捗を通知
            NotifyProgressToObservers();

            // 処理対象がなければ終了を通知
            if (threadsCount == 0)
            {
                // With zero pairs no worker starts, so completion is reported here and the loop
                // below runs zero times.
                NotifyCompleteToObservers();
            }

            // スレッド作成
            // The lock keeps CheckComplete waiting until every slot holds its thread.
            lock (this)
            {
                for (int i = 0; i < threadsCount; i++)
                {
                    // Every worker runs DetectProcess on this same instance and shares imageFiles,
                    // opt and the counters.
                    threads[i] = new Thread(DetectProcess);
                    threads[i].Start();
                }
            }
        }

        /// <summary>
        /// DLLを呼び出して流れ星を検出する。
        /// </summary>
        public void DetectProcess()
        {
            // 流れ星検出しない場合はループを抜ける
            while (!abortRequest)
            {
                // ファイル情報を取得。取得できない場合はループを抜ける。
                string baseImage;
                string checkTargetImage;
                // Before returning false, GetNextFiles has already run CheckComplete and may have
                // reported completion.
                if (!GetNextFiles(out baseImage, out checkTargetImage))
                {
                    break;
                }

                FileInfo srcFi = new FileInfo(checkTargetImage);
                // The extension is cut from the frame's path below srcPath, and folder separators
                // become '_', so "a.JPG" becomes "a" and "sub\a.JPG" becomes "sub_a". The result is
                // then written as dstPath\prefix + "a.png".
                string fn = srcFi.FullName.Substring(0, srcFi.FullName.Length - srcFi.Extension.Length)
                    .Substring(new DirectoryInfo(srcPath).FullName.TrimEnd(Path.DirectorySeparatorChar).Length + 1)
                    .Replace(Path.DirectorySeparatorChar, '_');
                // Result names come from the later frame of each pair.
                string resultFile = dstPath + "\\" + resultFilePrefix + fn + ".png";

                // All workers pass the same opt field by reference.
                int ret = DetectDifference(baseImage, checkTargetImage, maskFile, resultFile, ref opt);
                // D_NOT_DETECTED and any code not listed below need no action; the loop simply
                // takes the next pair.
                switch (ret)
                {
                    case D_DETECTED:
                        // Observers get the later frame's path, the same frame the result file is
                        // named after.
                        NotifyDetectToObservers(checkTargetImage);
                        break;

                    case D_INFILE_CANNOT_OPEN:
                        // After reporting an error, the worker carries on with the next pair
                        // instead of stopping the run.
                        ShowError(baseImage + "および" + checkTargetImage + "を処理中に，ファイルのオープンに失敗しました。");
                        break;

                    case D_OUTFILE_CANNOT_OPEN:
                        ShowError("フォルダ" + dstPath + "への書き込みに失敗しました。");
                        break;

                    case D_UNKNOWN_ERROR:
                        ShowError("不明なエラーが発生しました。");
                        break;
                }
            }

            // 中止されて、このスレッドかその他のスレッドが終了していたら終了通知
            if (abortRequest && CheckComplete())
            {
                // This branch runs only when abortRequest is set; normal completion comes from
                // GetNextFiles. If this thread already cleared its slot there, CheckComplete
                // returns false here, so completion is not reported twice and Aborted stays false.
                aborted = true;
                NotifyCompleteToObservers();
            }
        }

        /// <summary>
        /// 流れ星検出処理を中止する
        /// </summary>
        public void AbortProcess()
        {
            // Only raises the flag: workers stop after their current pair, and if the run has not
            // already finished, the last worker to leave reports completion and sets Aborted.
            abortRequest = true;
        }

        public void AppendObserver(IDetectorObserver o)
        {
            // Observers are not deduplicated; one added twice receives every notification twice.
            observers.Add(o);
        }

        public void RemoveObserver(IDetectorObserver o)
        {
            // List.Remove drops only the first matching entry, so an observer added twice stays
            // registered once.
            observers.Remove(o);
        }

        /// <summary>
        /// 監視者に、処理フレーム数の進捗状況を通知する。
        /// 進捗をどのように利用するかは各監視者によって異なる。
        /// </summary>
        private void NotifyProgressToObservers()
        {
            // Reads checkedFilesCount under the same lock GetNextFiles uses to advance it.
            lock (this)
            {
                foreach (IDetectorObserver observer in observers)
                {
                    observer.UpdateProgress(totalFilesCount, checkedFilesCount);
                }
            }
        }

        private void NotifyDetectToObservers(string filename)
        {
            lock (this)
            {
                foreach (IDetectorObserver observer in observers)
                {
                    observer.UpdateDetected(filename);
                }
            }
        }

        /// <summary>
        /// 監視者に、流れ星検出処理が終了したことを通知する。
        /// 流れ星検出に成功したかは、別に作られたファイルの有無によって確認しなければならない。
        /// </summary>
        private void NotifyCompleteToObservers()
        {
            lock (this)
            {
                foreach (IDetectorObserver observer in observers)
                {
                    observer.UpdateComplete();
                }
            }
        }

        /// <summary>
        /// 流れ星検出処理が終了しているかを調べ、
        /// 呼び出したスレッドを終了済みとして、処理中のスレッドがなくなったら処理終了とみなし、trueを返す。
        /// </summary>
        /// <returns>処理が終了したと思われるならtrue、その他ならfalse</returns>
        private bool CheckComplete()
        {
            int working;
            lock (this)
            {
                // The caller's slot is cleared under the lock, so only the last thread to clear its
                // own slot sees no working thread. A second call from the same thread finds no slot.
                int self = Array.IndexOf(threads, Thread.CurrentThread);
                if (self < 0)
                {
                    return false;
                }
                threads[self] = null;

                working = 0;
                foreach (Thread t in threads)
                {
                    // Threads already in the Stopped state count as finished even if their slot
                    // was never cleared.
                    if (t != null && t.ThreadState != System.Threading.ThreadState.Stopped)
                    {
                        working++;
                    }
                }
            }

            return working == 0;
        }

        /// <summary>
        /// 指定されたフォルダから、処理対象のファイル群を収集する。
        /// </summary>
        /// <param name="path">処理対象ファイル収集を開始するパス</param>
        private void PickImageFiles(string path)
        {
            // Clearing first keeps a repeated DetectStart from mixing in frames from an earlier
            // scan.
            imageFiles.Clear();

            try
            {
                DirectoryInfo di = new DirectoryInfo(path);

                PickImageFiles(di);

                // Pairs are neighbours in time order, so n frames give n - 1 pairs: 5 files give
                // 4, and 0 or 1 file gives 0.
                totalFilesCount = Math.Max(imageFiles.Count - 1, 0);

            }
            catch (Exception ex)
            {
                // Rethrows to DetectStart's caller; totalFilesCount has not been assigned on this
                // path.
                throw ex;
            }
        }

        /// <summary>
        /// 指定されたフォルダから、処理対象のファイル群を収集する。
        /// </summary>
        /// <param name="di">処理対象ファイル収集を開始するフォルダを示すディレクトリ情報</param>
        private void PickImageFiles(DirectoryInfo di)
        {
            try
            {
                // 処理対象ファイルの収集

                FileInfo[] fileInfos = di.GetFiles();
                DateTime dt;

                foreach (FileInfo fi in fileInfos)
                {
                    // Files are keyed by last write time, so pairs follow time order rather than
                    // names, and with Recursive set, frames from different subfolders interleave
                    // by time.
                    if (IsImageFileExtension(fi.Extension))
                    {
                        dt = fi.LastWriteTime;
                        // Equal times are bumped by 1 ms until a key is free, so three files
                        // written at the same moment get that time, +1 ms and +2 ms, in GetFiles
                        // order, and none is dropped.
                        while (imageFiles.ContainsKey(dt))
                        {
                            dt = dt.AddMilliseconds(1.0);
                        }

                        imageFiles.Add(dt, fi.FullName);
                    }
                }

                // サブフォルダの走査
                if (recursive)
                {
                    // Subfolders are scanned depth first after this folder's files, into the same
                    // sorted list.
                    DirectoryInfo[] directoryInfos = di.GetDirectories();

                    foreach (DirectoryInfo d in directoryInfos)
                    {
                        if (d.Name != "." && d.Name != "..")
                        {
                            PickImageFiles(d);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private bool IsImageFileExtension(string ext)
        {
            // Lower-casing makes the check case-insensitive, so .JPG matches; only .jpg is
            // accepted, not .jpeg or other image types.
            string extl = ext.ToLower();
            bool ret = false;

            switch (extl)
            {
                case ".jpg":
                    ret = true;
                    break;

                default:
                    break;
            }

            return ret;
        }

        /// <summary>
        /// 次の調査対象ファイル、検査対象ファイルを、imageFilesから取得する。
        /// DetectProcessから呼び出して、調査対象ファイルがなくなったら処理終了、という方法をとる。
        /// これは、このメソッドが、調査対象・検査対象ファイルが、もうないと判断することと、
        /// 処理が終了したと判断することが全く等しいため実現できる。
        /// これにより、スレッド間で通信する変数などを減らす効果がある。
        /// </summary>
        /// <param name="baseFile">調査対象ファイルのパス</param>
        /// <param name="checkFile">検査対象ファイルのパス</param>
        /// <returns>正常に取得できたらtrue、取得できなかったらfalse</returns>
        private bool GetNextFiles(out string baseFile, out string checkFile)
        {
            bool ret = false;

            lock (this)
            {
                // Pair i is frames i and i + 1, so the last pair ends on the last frame; for
                // example, with checkedFilesCount 2, frames 2 and 3 are compared.
                if (checkedFilesCount < totalFilesCount)
                {
                    ret = true;

                    baseFile = imageFiles.Values[checkedFilesCount];
                    checkFile = imageFiles.Values[checkedFilesCount + 1];

                    // Advanced under the lock, so no two workers take the same pair.
                    checkedFilesCount++;
                }
                else
                {
                    baseFile = null;
                    checkFile = null;
                }
            }

            if (ret)
            {
                // Runs outside the lock block; NotifyProgressToObservers takes the lock again and
                // may report a count already advanced by another worker.
                NotifyProgressToObservers();
            }
            else
            {
                // Each worker reaches this point once when the work runs out; only the one that
                // leaves no live thread behind reports completion.
                if (CheckComplete())
                {
                    NotifyCompleteToObservers();
                }
            }

            return ret;
        }

        /// <summary>
        /// ファイルのオープンに失敗したなどの例外が発生した場合にエラー通知を行う。
        /// </summary>
        /// <param name="message">例外メッセージ</param>
        private void ShowError(string message)
        {
            lock (this)
            {
                // MessageBox.Show blocks until the box is closed while the lock is held, so other
                // workers wait at their next locked step and error boxes appear one at a time.
                MessageBox.Show(message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 検出感度
        /// 1から10までの値を設定可能です。
        /// </summary>
        public int Sensitivity
        {
            get { return sensitivity; }
            set
            {
                // Values outside 1 to 10 are stored but leave the thresholds unchanged.
                sensitivity = value;

                switch (sensitivity)
                {
                    // Higher levels never raise the area or binarization thresholds and never
                    // lower the aspect threshold; each value passes through the range-checked
                    // setters below.
                    case 1:
                        AreaThreshold = 0.0001;
                        AspectRatioThreshold = 0.1;
                        BinaryThreshold = 0.3;
                        break;
                    case 2:
                        AreaThreshold = 0.00007;
                        AspectRatioThreshold = 0.2;
                        BinaryThreshold = 0.25;
                        break;
                    case 3:
                        AreaThreshold = 0.00005;
                        AspectRatioThreshold = 0.2;
                        BinaryThreshold = 0.2;
                        break;
                    case 4:
                        AreaThreshold = 0.00003;
                        AspectRatioThreshold = 0.3;
                        BinaryThreshold = 0.15;
                        break;
                    case 5:
                        AreaThreshold = 0.00001;
                        AspectRatioThreshold = 0.3;
                        BinaryThreshold = 0.15;
                        break;
                    case 6:
                        AreaThreshold = 0.00001;
                        AspectRatioThreshold = 0.4;
                        BinaryThreshold = 0.1;
                        break;
                    case 7:
                        AreaThreshold = 0.000005;
                        AspectRatioThreshold = 0.5;
                        BinaryThreshold = 0.1;
                        break;
                    case 8:
                        AreaThreshold = 0.000005;
                        AspectRatioThreshold = 0.7;
                        BinaryThreshold = 0.05;
                        break;
                    case 9:
                        AreaThreshold = 0.000003;
                        AspectRatioThreshold = 0.7;
                        BinaryThreshold = 0.05;
                        break;
                    case 10:
                        AreaThreshold = 0.000001;
                        AspectRatioThreshold = 0.9;
                        BinaryThreshold = 0.03;
                        break;
                }
            }
        }

        public double BinaryThreshold
        {
            get { return binaryThreshold; }
            set
            {
                // Out-of-range values are ignored without error and the previous threshold is
                // kept.
                if (value >= MIN_BINARY_THRESHOLD && value <= MAX_BINARY_THRESHOLD)
                {
                    binaryThreshold = value;
                }
            }
        }

        public double AreaThreshold
        {
            get { return areaThreshold; }
            set
            {
                // Unlike the other two thresholds, zero is rejected here, so the area threshold
                // always stays above 0.
                if (value > MIN_AREA_THRESHOLD && value <= MAX_AREA_THRESHOLD)
                {
                    areaThreshold = value;
                }
            }
        }

        public double AspectRatioThreshold
        {
            get { return aspectRatioThreshold; }
            set
            {
                if (value >= MIN_ASPECT_RATIO_THRESHOLD && value <= MAX_ASPECT_RATIO_THRESHOLD)
                {
                    aspectRatioThreshold = value;
                }
            }
        }

        public string SrcPath
        {
            get { return srcPath; }
            // Workers read this during a run to cut each frame's relative name.
            set { srcPath = value; }
        }

        public string DstPath
        {
            get { return dstPath; }
            // Joined with a backslash and the prefix to form each result path.
            set { dstPath = value; }
        }

        public string MaskFile
        {
            get { return maskFile; }
            // Passed unchanged to every native call.
            set { maskFile = value; }
        }

        public string ResultFilePrefix
        {
            get { return resultFilePrefix; }
            // Placed before the flattened frame path in each result file name.
            set { resultFilePrefix = value; }
        }

        public bool Recursive
        {
            get { return recursive; }
            // Read during the scan in DetectStart.
            set { recursive = value; }
        }

        public bool Aborted
        {
            // Stays false after a run that finished normally or had no pairs.
            get { return aborted; }
        }
    }
}
