/*
 * Keeps user settings in a JSON file. The model is loaded once when an instance is built, and each
 * setter writes the whole model back at once. Reading the render quality passes the stored value
 * and the legacy single DPI through RenderResolution.MigrateLegacy. Setting it clears the legacy
 * field, so the migration stops applying after that save. Load and save failures are logged rather
 * than thrown, and a failed load falls back to defaults.
 */
using System;
using System.IO;
using System.Text.Json;
using SnailPrinter.Printing;

namespace SnailPrinter.App
{
    /// <summary>本地应用配置，落盘在用户数据目录下的 settings.json。</summary>
    internal sealed class AppSettings
    {
        private sealed class Model
        {
            public string ServerId { get; set; }

            public string RenderQuality { get; set; }

            /// <summary>已废弃，仅用于把旧配置迁移为 <see cref="RenderQuality"/>。</summary>
            public int? RenderDpi { get; set; }
        }

        private Model _model = Load();

        private static string FilePath => Path.Combine(AppPaths.DataDirectory, "settings.json");

        public string SelectedServerId
        {
            get => _model.ServerId;
            set
            {
                _model.ServerId = value;
                Save();
            }
        }

        /// <summary>渲染分辨率档位；旧配置中的单值 RenderDpi 在读取时迁移为档位。</summary>
        public string RenderQuality
        {
            get => RenderResolution.MigrateLegacy(_model.RenderQuality, _model.RenderDpi);
            set
            {
                _model.RenderQuality = value;
                _model.RenderDpi = null;
                Save();
            }
        }

        private static Model Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file whose content is the JSON literal null deserializes to null, hence
                    // the fallback to a fresh model.
                    return JsonSerializer.Deserialize<Model>(File.ReadAllText(FilePath)) ?? new Model();
                }
            }
            catch (Exception ex)
            {
                AppLog.Warn("读取配置失败，使用默认值：" + ex.Message);
            }

            return new Model();
        }

        private void Save()
        {
            try
            {
                AppPaths.EnsureCreated();
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_model));
            }
            catch (Exception ex)
            {
                AppLog.Warn("保存配置失败：" + ex.Message);
            }
        }
    }
}
