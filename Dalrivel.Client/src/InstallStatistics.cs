/*
 * Records an install with the statistics service on a best-effort basis. It does nothing without a
 * client, allows three seconds, and logs and swallows every exception, including the timeout.
 */
using Dalrivel.Core;
namespace Dalrivel.Client;
public static class InstallStatistics
{
  public static async Task TryRecord(IInstallStatistics? client,string releaseId,Guid operation,AppLog log){
    if(client is null)return;
    using var deadline=new CancellationTokenSource(TimeSpan.FromSeconds(3));
    try{await client.RecordInstall(releaseId,operation,deadline.Token);}
    catch(Exception error){log.Write(LogLevel.Info,$"statistics.install_skipped operationId={operation:N} error={error.GetType().Name} recovery=installation-unaffected");}
  }
}
