namespace ShootingStarDetector
{
    /// <summary>
    /// 流星検出クラスを監視する監視者が使用するインターフェース。
    /// </summary>
    interface IDetectorObserver
    {
        /// <summary>
        /// 流星検出クラスが処理フレーム数の管理を行うので、
        /// その進捗を、流星検出クラス側から通知してもらうために使用する。
        /// </summary>
        /// <param name="totalFileCount">処理対象総ファイル数</param>
        /// <param name="checkedFileCount">検査済みファイル数</param>
        void UpdateProgress(int totalFileCount, int checkedFileCount);

        /// <summary>
        /// 流れ星が検出されたことを通知する。
        /// </summary>
        /// <param name="filename">流れ星が検出されたファイル名</param>
        void UpdateDetected(string filename);

        /// <summary>
        /// 流星検出クラスが処理終了したことを通知する。
        /// </summary>
        void UpdateComplete();

        /// <summary>
        /// Called once per run, before any progress is reported. The argument order is aspect,
        /// area, binary, which differs from the order of the fields in DetectOptions.
        /// </summary>
        void UpdateParams(double aspectRatio, double areaThreshold, double binaryThreshold);
    }
}
