global using HubClientInfo = NordeRia.Library.Hub.Client;
global using HubWorkflowInfo = NordeRia.Library.Hub.Workflow;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon;
using NordeRia.Library.Hub;
using NordeRia.Library.Legacy;

namespace TorleVex.Services
{
    /// <summary>
    /// Where the Hub is: Host is host[:port]; null means the program's Hub:Host setting, the one
    /// NordeRia reads.
    /// </summary>
    public sealed class HubApiOptions
    {
        public string? Host { get; set; }
    }

    /// <summary>
    /// The S3 bucket of the Hub's documents (the one NordeRia's Hub.Workflow uses), with the key
    /// pair and region of the AWS environment.
    /// </summary>
    public sealed class HubStorageOptions
    {
        public string BucketName { get; set; } = HubWorkflowInfo.BucketName;
        public string? AccessKeyId { get; set; } = Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID");
        public string? SecretAccessKey { get; set; } = Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY");
        public RegionEndpoint Region { get; set; } = RegionEndpoint.USEast1;
    }

    /// <summary>
    /// One version of a workflow's document; CreatedDate is the version date.
    /// </summary>
    public sealed class HubDocumentInfo : CaptureDocument
    {
        public DateTime CreatedDate { get => VersionDate; set => VersionDate = value; }
        public string? Comments { get; set; }
        public int? CreatedById { get; set; }
        public string? CreatedByName { get; set; }
        public DateTime? PublishedDate { get; set; }
        public int? PublishedById { get; set; }
        public string? PublishedByName { get; set; }
    }

    /// <summary>
    /// Sends SQL to the Hub through NordeRia's DataStore: select gives the rows with string values,
    /// execute gives the Hub's integer answer. Errors reach the caller.
    /// </summary>
    public sealed class HubApiClient : IDisposable
    {
        private readonly HubApiOptions _options;
        private bool _disposed;

        public HubApiClient(HubApiOptions options)
        {
            _options = options ?? new HubApiOptions();
        }

        public Task<List<Dictionary<string, string>>> SelectAsync(string sql) => PostAsync<List<Dictionary<string, string>>>("select", sql);

        public Task<int> ExecuteAsync(string sql) => PostAsync<int>("insert", sql);

        private Task<T> PostAsync<T>(string method, string sql)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return DataStore.PostAsync<T>(new PostBody { Method = method, SQL = sql }, _options.Host);
        }

        public void Dispose() => _disposed = true;
    }
}
