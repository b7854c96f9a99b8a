using System;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace ReachQ.Services;

/// <summary>
/// ReachQ 공개 데모 모드의 체험 상태 스냅샷.
/// 활성/만료 여부, 시계 조작 감지 여부, 남은 일수, 최초 실행 및 만료 시각(로컬)을 담는다.
/// </summary>
public sealed record TrialStatus(
    bool IsActive,
    bool IsExpired,
    bool ClockManipulationDetected,
    int DaysRemaining,
    DateTime FirstRunLocal,
    DateTime ExpiresLocal)
{
    /// <summary>
    /// Always true, even when the trial is active or expired; it never depends on constructor
    /// arguments.
    /// </summary>
    public bool IsDemo => true;
}
