/*
 * Holds metrics for one engine run as plain settable properties and turns them into a text audit
 * report. FormatAuditReport builds a tree of lines and prints each optional section only when its
 * values are positive. The two peak memory lines are always printed. It then calls
 * EvaluateSliceStrategy for the closing advice line and uses a fixed balanced-state message when
 * that returns null. EvaluateSliceStrategy checks its rules in a fixed order, and the first rule
 * that matches wins.
 */
using System;
using System.Text;

namespace ValneRo.Backend
{
    /// <summary>
    /// 存储 asr-stream-engine 子进程向标准错误输出打印的精确内存、显存及切片审计指标。
    /// </summary>
    public sealed class EngineResourceMetrics
    {
        /// <summary>
        /// Model load group; the report shows BackendDevice as "auto" when it is null.
        /// </summary>
        public string? ModelPath { get; set; }
        public long TensorCount { get; set; }
        public double WeightsMb { get; set; }
        public string? BackendDevice { get; set; }

        /// <summary>
        /// AudioDurationSec is in seconds and is divided by 60 wherever the advice text speaks of
        /// minutes.
        /// </summary>
        public double AudioDurationSec { get; set; }
        public int AudioChunks { get; set; }
        public int AudioTokens { get; set; }
        public double FeatureMemMb { get; set; }

        public int MaxSeq { get; set; }
        public string? KType { get; set; }
        public string? VType { get; set; }
        public double KvMemMb { get; set; }

        /// <summary>
        /// PrefillChunks drives the first advice rule, so a value above 3 overrides every other
        /// diagnosis.
        /// </summary>
        public int PrefillTokens { get; set; }
        public int PrefillChunks { get; set; }
        public double ComputeBufferMb { get; set; }

        /// <summary>
        /// The report shows StopReason as "eos" when it is null.
        /// </summary>
        public int GeneratedTokens { get; set; }
        public double DecodeElapsedSec { get; set; }
        public double SpeedTps { get; set; }
        public string? StopReason { get; set; }

        public double PeakRssMb { get; set; }
        public double PeakCommitMb { get; set; }
        public double LastRssMb { get; set; }
        public double LastCommitMb { get; set; }

        /// <summary>
        /// 生成友好的切片审计报告。
        /// </summary>
        public string FormatAuditReport(string taskId, double hostMemoryMb = 0)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"[ResourceAudit] 任务 {taskId} (音频 {AudioDurationSec:F1}s) 推理资源占用审计明细:");
            // The weights line is left out when WeightsMb is zero or negative, for example before
            // any model data has been set.
            if (WeightsMb > 0) sb.AppendLine($"  ├─ 模型静态权重: {WeightsMb:F1} MB ({TensorCount} 张量, 驻留: {BackendDevice ?? "auto"})");
            if (FeatureMemMb > 0 || AudioChunks > 0) sb.AppendLine($"  ├─ 音频特征数组: {FeatureMemMb:F1} MB ({AudioChunks} 个 Chunk, {AudioTokens} 语音 Token)");
            if (KvMemMb > 0) sb.AppendLine($"  ├─ KV Cache 预分配: {KvMemMb:F1} MB (max_seq={MaxSeq}, K={KType}, V={VType})");
            if (ComputeBufferMb > 0 || PrefillTokens > 0) sb.AppendLine($"  ├─ 计算图动态缓冲: {ComputeBufferMb:F1} MB (Prefill={PrefillTokens} token, 前向分块: {PrefillChunks} 次)");
            if (GeneratedTokens > 0 || SpeedTps > 0) sb.AppendLine($"  ├─ 解码生成性能: {GeneratedTokens} 字, 耗时 {DecodeElapsedSec:F2}s, 速度 {SpeedTps:F1} TPS (原因: {StopReason ?? "eos"})");
            // The peak lines have no condition, so a run with nothing recorded still prints 0.0 MB
            // here.
            sb.AppendLine($"  ├─ 引擎物理内存(RSS): 峰值 {PeakRssMb:F1} MB (进程退出后操作系统 100% 自动回收)");
            sb.AppendLine($"  ├─ 引擎提交内存(Commit): 峰值 {PeakCommitMb:F1} MB");
            // With the default hostMemoryMb of 0 this line is omitted.
            if (hostMemoryMb > 0) sb.AppendLine($"  ├─ 宿主服务常驻基线: {hostMemoryMb:F1} MB");

            var advice = EvaluateSliceStrategy();
            if (!string.IsNullOrEmpty(advice))
            {
                sb.AppendLine($"  └─ 💡 切片策略诊断: {advice}");
            }
            else
            {
                sb.AppendLine($"  └─ 💡 切片策略诊断: 当前切片粒度均衡，处于 GPU 高吞吐安全区间。");
            }
            // TrimEnd drops the newline left by the last AppendLine, so the caller gets no
            // trailing blank line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// 评估音频切片时长是否触及系统层面的显存硬顶，并输出智能优化建议。
        /// </summary>
        public string? EvaluateSliceStrategy()
        {
            // Example: PrefillChunks 4 with a 1700 MB buffer returns this message, not the buffer
            // warning, because this rule is checked first.
            if (PrefillChunks > 3)
            {
                return $"音频单片达到 {AudioDurationSec / 60.0:F1} 分钟，为防止单 Buffer 突破 Vulkan 2.0GB 硬件硬顶，底层被迫拆碎为 {PrefillChunks} 次前向小块串行计算！" +
                       $"显存数据来回搬运会显著拖慢推理速度。建议将长会议切片上限缩短为 15 分钟或 10 分钟，消除碎片化搬运，吞吐可提升 2~3 倍！";
            }
            else if (ComputeBufferMb > 1600)
            {
                return $"单 Buffer 计算图缓冲高达 {ComputeBufferMb:F1} MB，已极度逼近 Vulkan 2.0GB 硬顶！建议适当调小单片切片时长以提高稳定性。";
            }
            else if (AudioDurationSec > 60 && PrefillChunks <= 2 && SpeedTps > 15)
            {
                // Example: AudioDurationSec 900, PrefillChunks 2 and SpeedTps 20 print "15.0"
                // minutes here, while SpeedTps of exactly 15 falls through to null.
                return $"当前 {AudioDurationSec / 60.0:F1} 分钟切片仅需 {PrefillChunks} 次满载前向，显存与吞吐兼顾极佳，此切片时长对当前硬件非常理想。";
            }

            // Null means no rule matched, and FormatAuditReport substitutes its default line.
            return null;
        }
    }
}
