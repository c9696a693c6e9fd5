// Stand-in for the maker's shared library (Cloud.Dralenex.Shared): builds NLog's configuration
// with a console target, a file beside the binaries and, when a DSN is given, Sentry.
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Cloud.Dralenex.Shared.Shared.Helpers;

public class NLogBuilder {
    private string _applicationName = "application";
    private LogLevel? _fileLevel;
    private (string Dsn, LogLevel Level, bool SendDefaultPii)? _sentry;

    public NLogBuilder WithApplicationName(string applicationName) {
        _applicationName = applicationName;
        return this;
    }

    public NLogBuilder WithFile(LogLevel level) {
        _fileLevel = level;
        return this;
    }

    public NLogBuilder WithSentry(string dsn, LogLevel level, bool sendDefaultPii) {
        _sentry = (dsn, level, sendDefaultPii);
        return this;
    }

    /// <summary>Applies the configuration to <see cref="LogManager"/>.</summary>
    /// <param name="state">Unused; kept for the callers' signature.</param>
    public LoggingConfiguration Build(object? state) {
        var configuration = new LoggingConfiguration();
        configuration.AddRule(LogLevel.Info, LogLevel.Fatal, new ConsoleTarget("console"));
        if (_fileLevel is not null) {
            var file = new FileTarget("file") {
                FileName = Path.Combine(AppContext.BaseDirectory, "logs", _applicationName + ".log"),
                ArchiveAboveSize = 10 * 1024 * 1024,
                MaxArchiveFiles = 5,
            };
            configuration.AddRule(_fileLevel, LogLevel.Fatal, file);
        }
        if (_sentry is { } sentry) {
            var target = new Sentry.NLog.SentryTarget(new Sentry.NLog.SentryNLogOptions {
                Dsn = sentry.Dsn,
                SendDefaultPii = sentry.SendDefaultPii,
                MinimumEventLevel = sentry.Level,
            }) { Name = "sentry" };
            configuration.AddRule(sentry.Level, LogLevel.Fatal, target);
        }
        LogManager.Configuration = configuration;
        return configuration;
    }
}
