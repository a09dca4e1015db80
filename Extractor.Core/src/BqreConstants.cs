/*
 * Fixed absolute paths, all under /data, naming the database files for queue, config, logging,
 * pull queue and reference data.
 */
namespace Extractor.Core;

public static class BqreConstants
{
    public const string QueueDb = "/data/queue.sqlite";
    public const string ConfigDb = "/data/config.sqlite";
    public const string LoggingDb = "/data/logging.sqlite";
    public const string QrdaDb = "/data/pullqueue.db";
    public const string ReferenceDb = "/data/reference.sqlite";
    public const string ReferenceDbUDS = "/data/reference-uds.sqlite";
}
