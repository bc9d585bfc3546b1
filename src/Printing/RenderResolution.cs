/*
 * Turns the stored quality setting into the DPI used for rasterization. A quality is either the
 * auto ID or an "XxY" value. Resolve treats any parseable text as manual, otherwise uses the
 * detected printer DPI, otherwise 300x300. Every result is clamped to 100–600 per axis.
 * MigrateLegacy turns an old single-DPI setting into a square preset string, and OptionFor maps a
 * stored ID back to a UI option.
 */
using System;
using System.Collections.Generic;

namespace SnailPrinter.Printing
{
    /// <summary>一组打印分辨率。</summary>
    internal struct RenderDpi
    {
        /// <summary>
        /// Horizontal and vertical dots per inch; they may differ, as in the 360x180 preset.
        /// </summary>
        public readonly int X;
        public readonly int Y;

        public RenderDpi(int x, int y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Produces the same "XxY" form that TryParse and the preset IDs use.
        /// </summary>
        public override string ToString() => X + "x" + Y;
    }

    internal sealed class RenderQualityOption
    {
        public RenderQualityOption(string id, string label)
        {
            Id = id;
            Label = label;
        }

        public string Id { get; }

        public string Label { get; }
    }

    /// <summary>本次光栅化实际按什么分辨率走以及它从哪来，供日志与界面展示。</summary>
    internal struct RenderPlan
    {
        public RenderPlan(RenderDpi dpi, string source)
        {
            Dpi = dpi;
            Source = source;
        }

        public RenderDpi Dpi { get; }

        public string Source { get; }
    }

    /// <summary>光栅化分辨率的档位、解析与迁移。</summary>
    internal static class RenderResolution
    {
        public const string AutoId = "auto";

        public const int MinDpi = 100;
        public const int MaxDpi = 600;

        public const string SourceManual = "手动设置";
        public const string SourcePrinter = "跟随打印机";
        public const string SourceFallback = "默认";

        /// <summary>打印机探测不到分辨率时的默认值。</summary>
        public static readonly RenderDpi FallbackDpi = new RenderDpi(300, 300);

        private static readonly RenderQualityOption[] OptionList =
        {
            new RenderQualityOption(AutoId, "自动（跟随打印机）"),
            new RenderQualityOption("180x180", "180 × 180"),
            new RenderQualityOption("360x180", "360 × 180"),
            new RenderQualityOption("360x360", "360 × 360"),
            new RenderQualityOption("203x203", "203 × 203"),
            new RenderQualityOption("300x300", "300 × 300"),
            new RenderQualityOption("600x600", "600 × 600")
        };

        public static IReadOnlyList<RenderQualityOption> Options => OptionList;

        /// <summary>按档位 ID 取选项；老配置缺失或取到未知值时回退到"自动"。</summary>
        public static RenderQualityOption OptionFor(string quality)
        {
            foreach (var option in OptionList)
            {
                if (string.Equals(option.Id, quality, StringComparison.OrdinalIgnoreCase)) return option;
            }

            // Unknown or null IDs fall back to the auto option, including valid manual text such
            // as "250x250" that is not in the list.
            return OptionList[0];
        }

        /// <summary>按选项与探测结果解析本次光栅化 DPI。手动档即使与打印机推荐值相同，也按用户手动处理。</summary>
        public static RenderPlan Resolve(string quality, RenderDpi? detected)
        {
            // "auto" fails to parse, so it falls through to detection. Example: "360x180" gives
            // manual 360x180; "auto" with a detected 1200x1200 gives 600x600 from the printer.
            if (TryParse(quality, out var dpi)) return new RenderPlan(dpi, SourceManual);
            if (detected.HasValue) return new RenderPlan(Clamp(detected.Value), SourcePrinter);
            return new RenderPlan(FallbackDpi, SourceFallback);
        }

        /// <summary>
        /// 解析 "{X}x{Y}"（亦兼容大写 X、× 与 * 分隔符）。支持单值表示方形档位，例如 360 等价于 360x360；
        /// 合法后按上下限收口。
        /// </summary>
        public static bool TryParse(string text, out RenderDpi dpi)
        {
            dpi = default;
            if (string.IsNullOrWhiteSpace(text)) return false;

            // Split keeps empty parts, so "x300" and "300x" fail on the empty axis, and "3x3x3"
            // fails the length check.
            var parts = text.Trim().Split('x', 'X', '×', '*');
            if (parts.Length < 1 || parts.Length > 2) return false;

            if (!TryParseAxis(parts[0], out int x)) return false;
            // "360" becomes 360x360; "50" becomes 100x100 after clamping.
            if (parts.Length == 1) return TryAssign(x, x, out dpi);
            if (!TryParseAxis(parts[1], out int y)) return false;
            return TryAssign(x, y, out dpi);
        }

        /// <summary>老配置迁移：只有单值 RenderDpi 时按旧行为映射为方形档位；都没有则为自动。</summary>
        public static string MigrateLegacy(string quality, int? legacyDpi)
        {
            if (!string.IsNullOrEmpty(quality)) return quality;
            if (legacyDpi.HasValue && legacyDpi.Value > 0)
            {
                var clamped = Clamp(new RenderDpi(legacyDpi.Value, legacyDpi.Value));
                // Example: a legacy value of 1200 clamps to 600 and is stored as "600x600"; zero
                // or less falls through to auto.
                return clamped.X + "x" + clamped.X;
            }

            return AutoId;
        }

        private static bool TryParseAxis(string text, out int value)
            => int.TryParse(text.Trim(), out value) && value > 0;

        private static bool TryAssign(int x, int y, out RenderDpi dpi)
        {
            // This always succeeds: out-of-range axes are clamped, not rejected.
            dpi = Clamp(new RenderDpi(x, y));
            return true;
        }

        /// <summary>把两轴都收到上下限范围内，避免异常值拖垮光栅化。</summary>
        private static RenderDpi Clamp(RenderDpi dpi)
            => new RenderDpi(ClampAxis(dpi.X), ClampAxis(dpi.Y));

        private static int ClampAxis(int value)
        {
            if (value < MinDpi) return MinDpi;
            if (value > MaxDpi) return MaxDpi;
            return value;
        }
    }
}
