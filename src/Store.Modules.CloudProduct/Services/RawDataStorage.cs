/*
 * Stores raw collected text for each goods ID as a GZip-compressed UTF-8 file under a root
 * directory taken from RawData:Path, or "RawData" by default. The root is resolved against the
 * plugin directory. Files are spread across subdirectories by the last two digits of the ID.
 * Saving overwrites any earlier file, and reading returns null when no file exists.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using MAX.Core.DependencyInjection;
using MAX.Plugins;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Store.Modules.CloudProduct.Services;

/// <summary>商品采集原始数据的文件存储（GZip 压缩）。</summary>
internal class RawDataStorage : IRawDataStorage, IScopedDependency
{
    private readonly string _rootPath;

    public RawDataStorage([FromKeyedServices("CloudProduct")] PluginContext context)
    {
        var configuredPath = context.Configuration.GetValue<string>("RawData:Path");
        if (string.IsNullOrWhiteSpace(configuredPath)) configuredPath = "RawData";
        // A relative path is resolved against the plugin's directory; an absolute configured path
        // is used as given.
        _rootPath = Path.GetFullPath(configuredPath, context.DirectoryPath);
    }

    /// <summary>保存原始数据，返回存储路径。</summary>
    public async Task<string> SaveAsync(long goodsId, string rawData)
    {
        var filePath = GetFilePath(goodsId);
        var dir = Path.GetDirectoryName(filePath)!;
        Directory.CreateDirectory(dir);

        // FileMode.Create truncates any earlier file for this ID, and FileShare.None keeps other
        // readers out while it is written.
        await using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        // The await using declarations are disposed in reverse order: the writer flushes into the
        // gzip stream, the gzip stream writes its trailer, and then the file closes.
        await using var gzip = new GZipStream(fileStream, CompressionLevel.Fastest);
        // A UTF-8 encoder without a BOM, so the decompressed file contains only the text itself.
        await using var writer = new StreamWriter(gzip, new UTF8Encoding(false));
        await writer.WriteAsync(rawData);

        return filePath;
    }

    /// <summary>读取原始数据。</summary>
    public async Task<string?> ReadAsync(long goodsId)
    {
        var filePath = GetFilePath(goodsId);
        if (!File.Exists(filePath)) return null;

        await using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        await using var gzip = new GZipStream(fileStream, CompressionMode.Decompress);
        using var reader = new StreamReader(gzip, new UTF8Encoding(false));
        return await reader.ReadToEndAsync();
    }

    public bool Exists(long goodsId)
    {
        return File.Exists(GetFilePath(goodsId));
    }

    /// <summary>按商品ID尾号分目录: RawData/{tail}/{goodsId}</summary>
    private string GetFilePath(long goodsId)
    {
        // For example, ID 12345 gives tail "45", so the path is {root}/45/12345. A negative ID
        // gives a negative remainder, such as "-7" for -7.
        var tail = (goodsId % 100).ToString();
        return Path.Combine(_rootPath, tail, goodsId.ToString());
    }
}
