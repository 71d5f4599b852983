using System;
using System.Collections.Generic;

namespace Weltalio.Drive.Contracts;

/// <summary>Строка лога на транспорте.</summary>
public sealed record RunLogLine(string At, string Level, string Stage, string Message);

/// <summary>Итог выполнения restore.</summary>
public sealed record FinishRestoreRequest(
    bool Ok, bool Partial, int Files, long Bytes, string? Message,
    IReadOnlyList<RunLogLine>? Log);

/// <summary>Загрузка простого лога run.</summary>
public sealed record RunLogUpload(IReadOnlyList<RunLogLine>? Lines);

/// <summary>Один итог run с опциональным простым логом.</summary>
public sealed record RunReportRequest(
    JobRef Job, string? RunKey, byte SetType, byte Outcome, string? Message,
    DateTime? StartedAt, int FileCount, long SourceBytes,
    IReadOnlyList<RunLogLine>? Log);

/// <summary>Ответ на отчёт о run: id отчёта.</summary>
public sealed record RunReportResult(long ReportId);
