/*
 * Holds one idle reading and resolves it, using a mode and a threshold, to away or attended.
 */
namespace Reminder.Core;
/// <summary>
/// A null Seconds compares false, so Unknown resolves to attended in auto mode; any other mode is
/// returned unchanged.
/// </summary>
public sealed record PresenceReading(double? Seconds,bool? Away,string Provider,string Reason){public string Effective(string mode,double threshold)=>mode=="auto"?(Away==true||Seconds>=threshold?"away":"attended"):mode;public static PresenceReading Unknown=>new(null,null,"unavailable","未能读取桌面空闲状态，暂时保留电脑值守；可手动切换离开");}
