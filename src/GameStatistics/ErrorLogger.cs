/*
 * Subscribes to Unity's log callback before the first scene loads, and turns Error and Exception
 * messages into de-duplicated statistics events. Each message is keyed by the caller's class,
 * method and line plus a hash of its text. The first occurrence of a key sends a "logError" event
 * tagged with a new ULID and starts a five-second timer; repeats inside that window only raise a
 * counter. When the timer ends, a "logErrorRepeat" event with the same ULID and the total count is
 * sent if the error recurred, and the key is dropped so the next occurrence opens a new window.
 * The log callback and the timer continuation share the dictionary, so both touch it only while
 * holding Lock.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace GameStatistics
{
    public static class ErrorLogger
    {
        /// <summary>
        /// LogUlid links the later repeat event to the first event sent for the same key.
        /// </summary>
        private class ErrorTrackingInfo
        {
            public string LogUlid { get; init; } = string.Empty;
            public int Count { get; set; }
            public string Message { get; init; } = string.Empty;
        }

        private static readonly Dictionary<string, ErrorTrackingInfo> ErrorCounts = new();
        private static readonly object Lock = new();
        private static bool _isInitialized;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            // The guard stops a second call from subscribing the handler again, which would count
            // every error twice.
            if (_isInitialized)
                return;
            _isInitialized = true;

            Application.logMessageReceived += OnLogMessageReceived;
        }

        private static void OnLogMessageReceived(string condition, string stackTrace, LogType type)
        {
            // Only Error and Exception are tracked; Assert, Warning and Log messages are ignored.
            switch (type)
            {
                case LogType.Error:
                case LogType.Exception:
                    CollectErrorStatistic(condition, stackTrace, type);
                    break;
                case LogType.Assert:
                case LogType.Warning:
                case LogType.Log:
                default:
                    break;
            }
        }

        private static void CollectErrorStatistic(string message, string stackTrace, LogType logType)
        {
            try
            {
                // Nulls become empty strings so building the key and the payload cannot throw on
                // them.
                message ??= string.Empty;
                stackTrace ??= string.Empty;

                var sourceInfo = ParseStackTrace(stackTrace);
                var errorKey = GetErrorKey(message, sourceInfo);

                lock (Lock)
                {
                    // A key already present is still inside its window, so no event is sent.
                    // Example: the same error logged three times within five seconds gives one
                    // logError now and, later, one logErrorRepeat with count 3.
                    if (ErrorCounts.TryGetValue(errorKey, out var errorInfo))
                    {
                        errorInfo.Count++;
                        return;
                    }

                    var logUlid = Ulid.NewUlid().ToString();

                    ErrorCounts[errorKey] = new ErrorTrackingInfo
                    {
                        LogUlid = logUlid,
                        Count = 1,
                        Message = message
                    };

                    StatisticCollector.Collect("logError",
                        new
                        {
                            ulid = logUlid,
                            errorType = logType.ToString(),
                            message = message,
                            stackTrace = stackTrace,
                            className = sourceInfo.className,
                            methodName = sourceInfo.methodName,
                            lineNumber = sourceInfo.lineNumber,
                            fileName = sourceInfo.fileName
                        });

                    // The timer is not awaited; its five-second delay sets the length of the
                    // de-duplication window.
                    ResetErrorCountAsync(errorKey, 5f).Forget();
                }
            }
            catch (Exception e)
            {
                // The failure is reported as a warning, which OnLogMessageReceived ignores, so it
                // cannot feed back into this method.
                Debug.LogWarning($"ErrorLogger failed to collect statistic: {e.Message}");
            }
        }

        private static async UniTaskVoid ResetErrorCountAsync(string errorKey, float delay)
        {
            await UniTask.Delay(TimeSpan.FromSeconds(delay));

            lock (Lock)
                if (ErrorCounts.TryGetValue(errorKey, out var errorInfo))
                {
                    // The count includes the first occurrence, so an error seen only once sends no
                    // repeat event.
                    if (errorInfo.Count > 1)
                        StatisticCollector.Collect("logErrorRepeat",
                            new
                            {
                                ulid = errorInfo.LogUlid,
                                count = errorInfo.Count,
                                message = errorInfo.Message,
                                timestamp = DateTime.UtcNow.ToString("O")
                            });

                    // Removing the key means the next identical error gets a new ULID and a fresh
                    // logError event.
                    ErrorCounts.Remove(errorKey);
                }
        }

        private static string GetErrorKey(string message, (string className, string methodName, int lineNumber, string fileName) sourceInfo)
        {
            // Two different messages at the same location whose hashes collide share one key and
            // are counted together. The file name is not part of the key.
            return $"{sourceInfo.className}:{sourceInfo.methodName}:{sourceInfo.lineNumber}:{message.GetHashCode()}";
        }

        /// <summary>
        /// Uses the first line containing both " in " and ".cs:". Example: "at Game.Player.Update
        /// () [0x01] in /p/Player.cs:42" gives className "Game.Player", methodName "Update ()
        /// [0x01]", lineNumber 42 and fileName "Player.cs".
        /// </summary>
        private static (string className, string methodName, int lineNumber, string fileName) ParseStackTrace(string stackTrace)
        {
            if (string.IsNullOrEmpty(stackTrace))
                return ("Unknown", "Unknown", 0, "Unknown");

            try
            {
                var lines = stackTrace.Split('\n');

                foreach (var line in lines)
                    if (line.Contains(" in ") && line.Contains(".cs:"))
                    {
                        var parts = line.Split(new[] { " in " }, StringSplitOptions.None);
                        if (parts.Length >= 2)
                        {
                            var methodPart = parts[0].Trim();
                            var filePart = parts[1].Trim();

                            // Strip "at " prefix
                            var atIndex = methodPart.IndexOf("at ", StringComparison.Ordinal);
                            if (atIndex >= 0)
                                methodPart = methodPart.Substring(atIndex + 3).Trim();

                            // With no dot at index 1 or later, className and methodName are both
                            // the whole method text.
                            var methodSplit = methodPart.LastIndexOf('.');
                            var className = methodSplit > 0 ? methodPart.Substring(0, methodSplit) : methodPart;
                            var funcName = methodSplit > 0 ? methodPart.Substring(methodSplit + 1) : methodPart;

                            var colonSplit = filePart.LastIndexOf(':');
                            var path = colonSplit > 0 ? filePart.Substring(0, colonSplit) : filePart;
                            // With no colon, or text that will not parse, lineInt stays 0.
                            var lineStr = colonSplit > 0 ? filePart.Substring(colonSplit + 1) : "0";
                            var fileName = System.IO.Path.GetFileName(path);

                            int.TryParse(lineStr, out var lineInt);

                            return (className, funcName, lineInt, fileName);
                        }
                    }
            }
            catch
            {
                // Ignore parsing errors
            }

            // When no line matches or parsing throws, the result is the Unknown tuple, so all such
            // errors at once share the key prefix "Unknown:Unknown:0".
            return ("Unknown", "Unknown", 0, "Unknown");
        }
    }
}
