/*
 * Keeps the ten most recent OpenPart timings, with their triangle count and file size, in a static
 * in-memory list and estimates the time of a new job from them. RecordPerformance adds newest
 * first and drops the oldest. EstimateProcessingTime weights each record by its recency and by how
 * close its sizes are to the new job, then scales by triangle count. FormatEstimatedTime turns the
 * estimate into a display string. Nothing is kept between runs.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using Timer = System.Threading.Timer;

namespace SelbeZo
{
    // パフォーマンス追跡クラス - OpenPart機能の処理時間を記録し、予測を提供
    public static class OpenPartPerformanceTracker
    {
        // パフォーマンスデータを保持
        private class PerformanceData
        {
            public int TriangleCount { get; set; }
            public long FileSize { get; set; }
            public TimeSpan ProcessingTime { get; set; }
            public DateTime Timestamp { get; set; }

            public PerformanceData(int triangleCount, long fileSize, TimeSpan processingTime)
            {
                TriangleCount = triangleCount;
                FileSize = fileSize;
                ProcessingTime = processingTime;
                Timestamp = DateTime.Now;
            }
        }

        /// <summary>
        /// Index 0 is the newest record; the list never holds more than MAX_HISTORY_SIZE entries.
        /// </summary>
        private static readonly List<PerformanceData> _recentPerformanceData = new List<PerformanceData>();
        private const int MAX_HISTORY_SIZE = 10;

        // 処理時間を記録
        public static void RecordPerformance(int triangleCount, long fileSize, TimeSpan processingTime)
        {
            var data = new PerformanceData(triangleCount, fileSize, processingTime);
            // Inserting at 0 keeps the order newest first, which EstimateProcessingTime relies on
            // to map position to weight.
            _recentPerformanceData.Insert(0, data);

            // 古いデータを削除
            if (_recentPerformanceData.Count > MAX_HISTORY_SIZE)
            {
                _recentPerformanceData.RemoveAt(_recentPerformanceData.Count - 1);
            }
        }

        // 処理時間の予測を計算
        public static TimeSpan EstimateProcessingTime(int triangleCount, long fileSize)
        {
            // With no history the estimate is a flat 30 seconds.
            if (_recentPerformanceData.Count == 0)
            {
                return TimeSpan.FromSeconds(30); // デフォルト値
            }

            double estimatedSeconds = 0;
            double totalWeight = 0;

            // 重み付け平均で予測（新しいデータほど重み大）
            double[] weights = { 0.5, 0.3, 0.15, 0.03, 0.02 }; // 各データの重み

            int index = 0;
            foreach (var data in _recentPerformanceData)
            {
                // Record k, with 0 as the newest, gets weights[k]; the sixth and later records all
                // get 0.01.
                double weight = index < weights.Length ? weights[index] : 0.01;
                index++;

                // 三角ポリゴン数と CADファイルサイズの両方を考慮
                double triangleRatio = (double)Math.Min(data.TriangleCount, triangleCount) / Math.Max(data.TriangleCount, triangleCount);
                double fileSizeRatio = (double)Math.Min(data.FileSize, fileSize) / Math.Max(data.FileSize, fileSize);

                // 重要度: 三角形数(70%), ファイルサイズ(30%)
                double similarityScore = triangleRatio * 0.7 + fileSizeRatio * 0.3;

                // 調整済み処理時間 = 記録時間 × 類似度スコア
                double adjustedTime = data.ProcessingTime.TotalSeconds * similarityScore;

                estimatedSeconds += adjustedTime * weight;
                // Dividing estimatedSeconds by this sum gives a mean of recorded times weighted by
                // recency × similarity, not a sum of scaled times.
                totalWeight += similarityScore * weight;
            }

            // 重みの合計で除算
            if (totalWeight > 0)
            {
                var result = estimatedSeconds / totalWeight;

                // ポリゴン数によるスケーリング係数を追加
                double triangleScaleFactor = triangleCount / _recentPerformanceData.Average(d => d.TriangleCount);
                // 極端にスケールしないように調整
                if (triangleScaleFactor > 2)
                    triangleScaleFactor = 1 + Math.Log10(triangleScaleFactor);

                result = result * triangleScaleFactor;
                estimatedSeconds = result;
            }
            else
            {
                estimatedSeconds = 30; // デフォルト値
            }

            // 最低2秒、最高10分の間に収める（妥当な範囲）
            estimatedSeconds = Math.Max(2, Math.Min(600, estimatedSeconds));

            return TimeSpan.FromSeconds(estimatedSeconds);
        }

        // 見積もり時間の表示用文字列に変換
        public static string FormatEstimatedTime(TimeSpan timeSpan)
        {
            // Minutes are truncated and seconds are the remainder: 125 s gives "約2分5秒". Below one
            // minute only seconds show, so 59.9 s gives "約59秒".
            if (timeSpan.TotalMinutes >= 1)
            {
                return $"約{(int)timeSpan.TotalMinutes}分{timeSpan.Seconds}秒";
            }
            else
            {
                return $"約{timeSpan.Seconds}秒";
            }
        }
    }
}
