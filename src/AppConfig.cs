using System.IO;
using System.Text.Json;

namespace CymeLia
{
    /// <summary>
    /// 启动器设置：从程序目录下的 config.json 读取 Web API 地址和密钥
    /// </summary>
    public class AppConfig
    {
        public string ApiUrl { get; set; } = "";
        public string ApiSecret { get; set; } = "";

        public static AppConfig Load()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path)) ?? new AppConfig();
        }

        /// <summary>
        /// The address without a trailing slash, so request paths can be appended to it.
        /// </summary>
        public string GetApiUrl() => ApiUrl.TrimEnd('/');
    }
}
