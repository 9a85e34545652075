/*
 * Each test launches the built helper as a separate mono process and passes the operation as an
 * argument, the path in an environment variable and a batch on stdin. It then checks the exit
 * code, the JSON on stdout and the text on stderr. Run is the only launcher, and Code reads a
 * failure document back to its code. The cases cover refused operations, empty, malformed and
 * oversized "paths" batches, and the refusals that come before any security call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

/// <summary>Runs the built helper under mono with its argument, variable and stdin, as a caller does.</summary>
public class FsSafeWindowsHelperTests
{
    /// <summary>
    /// 2^24 bytes, the stdin size the batch test expects to be accepted exactly.
    /// </summary>
    const int Limit = 16777216;

    static (int Exit, string Output, string Error) Run(string[] args, string path, byte[] input)
    {
        ProcessStartInfo start = new ProcessStartInfo("mono") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FsSafeWindowsHelper.exe"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        // Removing the variable first keeps a value inherited from the test runner from leaking
        // in, so a null path really means unset.
        start.Environment.Remove("FS_SAFE_WINDOWS_SECURITY_PATH");
        if (path != null) start.Environment["FS_SAFE_WINDOWS_SECURITY_PATH"] = path;
        using (Process process = Process.Start(start))
        {
            // Both output pipes are drained asynchronously before stdin is written, so a child
            // blocked on a full stdout or stderr pipe cannot deadlock against a 16 MiB write.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            process.StandardInput.BaseStream.Write(input ?? new byte[0]);
            // Closing stdin marks the end of the batch for the helper.
            process.StandardInput.Close();
            process.WaitForExit();
            return (process.ExitCode, output.Result, error.Result);
        }
    }

    /// <summary>
    /// Asserting ok is false first makes a success document fail the test here, before the code
    /// property is read.
    /// </summary>
    static string Code(string output)
    {
        using (JsonDocument document = JsonDocument.Parse(output))
        {
            Assert.False(document.RootElement.GetProperty("ok").GetBoolean());
            return document.RootElement.GetProperty("code").GetString();
        }
    }

    [Theory]
    [InlineData("chmod")]
    [InlineData("owner")]
    public void RejectsAnUnknownOperationAndOwnerWithoutItsPath(string operation)
    {
        (int exit, string output, string error) = Run(new[] { operation }, Path.GetTempPath(), null);
        // Usage errors expect exit 1 with only a stderr message, while failure documents elsewhere
        // expect exit 0 with JSON on stdout.
        Assert.Equal(1, exit);
        Assert.Equal("", output);
        Assert.Equal("ArgumentException: Invalid Windows security operation", error);
    }

    [Fact]
    public void AnswersAnEmptyBatchWithAnEmptyResult()
    {
        (int exit, string output, string _) = Run(new[] { "paths" }, null, Encoding.UTF8.GetBytes(" [ ] \n"));
        Assert.Equal(0, exit);
        Assert.Equal("{\"ok\":true,\"result\":[]}", output);
    }

    [Theory]
    [InlineData("[\"a\",]")]
    [InlineData("[\"\"]")]
    [InlineData("[\"a\\u0000\"]")]
    [InlineData("[\"a\\q\"]")]
    [InlineData("[\"a\"] x")]
    [InlineData("[\"\u00ff\"]")]
    public void RefusesAMalformedBatch(string batch)
    {
        // Latin-1 keeps the ASCII cases as they are and makes U+00FF a byte that is invalid UTF-8.
        (int exit, string output, string _) = Run(new[] { "paths" }, null, Encoding.Latin1.GetBytes(batch));
        Assert.Equal(0, exit);
        Assert.Equal("EINVAL", Code(output));
    }

    [Fact]
    public void AcceptsABatchOfExactlyTheBudgetAndRefusesOneByteMore()
    {
        // "[]" plus Limit - 2 spaces is exactly 16777216 bytes; the resize then adds one more
        // space, making 16777217.
        byte[] input = Encoding.ASCII.GetBytes("[]" + new string(' ', Limit - 2));
        Assert.Equal("{\"ok\":true,\"result\":[]}", Run(new[] { "paths" }, null, input).Output);
        Array.Resize(ref input, Limit + 1);
        input[Limit] = (byte)' ';
        Assert.Equal("EINVAL", Code(Run(new[] { "paths" }, null, input).Output));
    }

    [Fact]
    public void AnswersABatchWithTheBridgeFailureOfAMissingPath()
    {
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // The first failing path answers for the whole batch, so the path after it is never read.
        byte[] input = Encoding.UTF8.GetBytes("[" + JsonSerializer.Serialize(missing) + "," + JsonSerializer.Serialize(Path.GetTempPath()) + "]");
        (int exit, string output, string _) = Run(new[] { "paths" }, null, input);
        Assert.Equal(0, exit);
        Assert.Equal("ENOENT", Code(output));
    }

    [Fact]
    public void RefusesEachOperationBeforeAnySecurityCall()
    {
        string directory = Path.GetTempPath();
        string missing = Path.Combine(directory, Guid.NewGuid().ToString("N"));
        // Each key joins an operation and a path with '|', so "descriptor|" splits to an empty
        // path, and "CREATE" checks that the operation name matches regardless of case.
        Dictionary<string, string> cases = new Dictionary<string, string>
        {
            { "descriptor|", "EINVAL" },
            { "CREATE|" + directory, "EEXIST" },
            { "directory|" + directory, "EEXIST" },
            { "verify-file|" + missing, "ENOENT" },
            { "protect-file|" + directory, "EISDIR" },
        };
        foreach (KeyValuePair<string, string> one in cases)
        {
            string[] parts = one.Key.Split('|');
            (int exit, string output, string _) = Run(new[] { parts[0] }, parts[1], null);
            Assert.Equal(0, exit);
            Assert.Equal(one.Value, Code(output));
        }
        // The refused verify-file call must not have created the missing path.
        Assert.False(File.Exists(missing));
    }
}
