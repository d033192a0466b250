/*
 * Contract for parsing CBS log content into a CbsParseResult from four sources: a whole string
 * held in memory, a file path, an asynchronous sequence of lines, or a stream, the asynchronous
 * forms accepting cancellation.
 */
using JaldeZo.Core.Models;

namespace JaldeZo.Core.Interfaces;

public interface ICbsLogParser
{
    CbsParseResult Parse(string logContent);

    System.Threading.Tasks.Task<CbsParseResult> ParseFileAsync(
        string filePath,
        System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<CbsParseResult> ParseLinesAsync(
        System.Collections.Generic.IAsyncEnumerable<string> lines,
        System.Threading.CancellationToken cancellationToken = default);

    System.Threading.Tasks.Task<CbsParseResult> ParseStreamAsync(
        System.IO.Stream stream,
        System.Threading.CancellationToken cancellationToken = default);
}
