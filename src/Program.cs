/*
 * Runs a Windows service that listens on a named pipe, reads one newline-terminated JSON request
 * per connection and writes back one JSON line. The configuration supplies a state folder and the
 * single Windows account SID allowed to connect, and the worker checks the caller's SID against it
 * before parsing anything. Changes to startup entries take two steps: a preview action stores a
 * random token bound to the caller SID, a target hash and a three-minute expiry, and the matching
 * disable or restore call must present and consume that token. Reading history and applying
 * changes both run an external PowerShell script and return the data property of the last JSON
 * line it prints.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder=Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options=>options.ServiceName="EvteRen");
// A single configuration instance is built once at startup, so edits to the settings file take
// effect only after a restart.
builder.Services.AddSingleton<EvteRen.BrokerConfiguration>();
builder.Services.AddHostedService<EvteRen.BrokerWorker>();
await builder.Build().RunAsync();

namespace EvteRen
{
    public sealed class BrokerConfiguration{
        public string StateRoot{get;}
        public string OwnerSid{get;}
        public BrokerConfiguration(IHostEnvironment environment){
            // The environment variable, when set, replaces the default folder under the
            // machine-wide application data directory.
            StateRoot=Environment.GetEnvironmentVariable("SYNOVEL_BROKER_STATE") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"SynovelPcManager");
            var settingsPath=Path.Combine(StateRoot,"broker.json");
            // An existing settings file takes priority over the development fallback; if it holds
            // null or no owner, OwnerSid stays empty and every request gets not_configured.
            if(File.Exists(settingsPath)){
                var settings=JsonSerializer.Deserialize<BrokerSettings>(File.ReadAllText(settingsPath));
                OwnerSid=settings?.OwnerSid ?? "";
            } else if(environment.IsDevelopment() || Environment.GetEnvironmentVariable("SYNOVEL_BROKER_DEV")=="1"){
                // In development the account running the service becomes the only permitted
                // client.
                OwnerSid=WindowsIdentity.GetCurrent().User?.Value ?? "";
            } else {OwnerSid="";}
        }
    }

    public sealed class BrokerRequest
    {
        [JsonPropertyName("version")] public int Version{get;set;}=1;
        [JsonPropertyName("action")] public string Action{get;set;}="";
        [JsonPropertyName("target")] public StartupTarget? Target{get;set;}
        [JsonPropertyName("confirmationToken")] public string? ConfirmationToken{get;set;}
    }
    /// <summary>
    /// Only Source, TaskPath, Name and Command feed TargetHash, so a confirmation stays valid if
    /// Id, Kind or BackupPath differ between preview and execution.
    /// </summary>
    public sealed class StartupTarget
    {
        [JsonPropertyName("kind")] public string Kind{get;set;}="";
        [JsonPropertyName("id")] public string Id{get;set;}="";
        [JsonPropertyName("name")] public string Name{get;set;}="";
        [JsonPropertyName("command")] public string Command{get;set;}="";
        [JsonPropertyName("source")] public string Source{get;set;}="";
        [JsonPropertyName("taskPath")] public string TaskPath{get;set;}="";
        [JsonPropertyName("backupPath")] public string? BackupPath{get;set;}
    }
    public sealed class BrokerResponse
    {
        [JsonPropertyName("ok")] public bool Ok{get;set;}
        [JsonPropertyName("code")] public string Code{get;set;}="";
        [JsonPropertyName("message")] public string Message{get;set;}="";
        [JsonPropertyName("confirmationToken")] public string? ConfirmationToken{get;set;}
        [JsonPropertyName("expiresAt")] public string? ExpiresAt{get;set;}
        [JsonPropertyName("data")] public object? Data{get;set;}
        public static BrokerResponse Success(string message,object? data=null)=>new(){Ok=true,Code="ok",Message=message,Data=data};
        public static BrokerResponse Error(string code,string message)=>new(){Ok=false,Code=code,Message=message};
    }
    public sealed class BrokerSettings{[JsonPropertyName("ownerSid")] public string OwnerSid{get;set;}="";}

    public sealed class BrokerWorker:BackgroundService
    {
        private readonly ILogger<BrokerWorker> _logger;
        private readonly BrokerConfiguration _config;
        public const string PipeName="EvteRen.v1";
        /// <summary>
        /// The limit counts UTF-8 bytes of the already-read line, so a 40,000-byte line is read in
        /// full and only then rejected.
        /// </summary>
        private const int MaxRequest=32*1024;
        /// <summary>
        /// Tokens outlive the connection that created them, because the preview and the confirming
        /// call arrive on separate connections.
        /// </summary>
        private readonly ConcurrentDictionary<string,PendingConfirmation> _tokens=new();
        /// <summary>
        /// The same options serialize responses, where the JsonPropertyName attributes set the
        /// lower-case wire names.
        /// </summary>
        private readonly JsonSerializerOptions _json=new(){PropertyNameCaseInsensitive=true};
        public BrokerWorker(ILogger<BrokerWorker> logger,BrokerConfiguration config){_logger=logger;_config=config;}
        protected override async Task ExecuteAsync(CancellationToken stoppingToken){
            _logger.LogInformation("Broker started. Owner SID configured: {Configured}",!string.IsNullOrWhiteSpace(_config.OwnerSid));
            // Connections are served one after another; each iteration builds a fresh pipe
            // instance limited to one client.
            while(!stoppingToken.IsCancellationRequested){
                try{await AcceptOneAsync(stoppingToken);}
                catch(OperationCanceledException) when(stoppingToken.IsCancellationRequested){break;}
                catch(Exception ex){_logger.LogError(ex,"Broker connection failed");await Task.Delay(500,stoppingToken);}
            }
        }
        private async Task AcceptOneAsync(CancellationToken token){
            if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException();
            var security=new PipeSecurity();
            // Without a configured owner only LocalSystem gets an access rule, and the request is
            // rejected further down anyway.
            if(!string.IsNullOrWhiteSpace(_config.OwnerSid))
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(_config.OwnerSid),PipeAccessRights.ReadWrite|PipeAccessRights.CreateNewInstance,System.Security.AccessControl.AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));
            await using var pipe=NamedPipeServerStreamAcl.Create(PipeName,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,security);
            await pipe.WaitForConnectionAsync(token);
            using var reader=new StreamReader(pipe,new UTF8Encoding(false),false,4096,leaveOpen:true);
            await using var writer=new StreamWriter(pipe,new UTF8Encoding(false),4096,leaveOpen:true){AutoFlush=true};
            // The line is read before the client SID is taken because Windows allows impersonating
            // a pipe client only after data has been read from it.
            var line=await reader.ReadLineAsync(token);
            var sid=GetClientSid(pipe);
            BrokerResponse response;
            // The checks run in this order: configuration, caller identity, then size, so JSON
            // from an unauthorized caller is never parsed.
            if(string.IsNullOrWhiteSpace(_config.OwnerSid))response=BrokerResponse.Error("not_configured","Broker 尚未绑定安装用户");
            else if(!string.Equals(sid,_config.OwnerSid,StringComparison.OrdinalIgnoreCase))response=BrokerResponse.Error("unauthorized_client","当前 Windows 用户无权调用 Broker");
            else if(line is null || Encoding.UTF8.GetByteCount(line)>MaxRequest)response=BrokerResponse.Error("invalid_request","请求为空或超过大小限制");
            else{try{
                // A body that is the literal null becomes InvalidDataException and is reported as
                // action_failed, not invalid_json.
                var request=JsonSerializer.Deserialize<BrokerRequest>(line,_json) ?? throw new InvalidDataException();
                response=await HandleAsync(request,sid,token);
            }catch(JsonException){response=BrokerResponse.Error("invalid_json","请求不是有效 JSON");
            }catch(Exception ex){_logger.LogWarning(ex,"Broker action rejected");response=BrokerResponse.Error("action_failed",SafeMessage(ex.Message));}}
            // Exactly one response line is written, after which the streams and the pipe are
            // disposed and the loop opens a new instance.
            await writer.WriteLineAsync(JsonSerializer.Serialize(response,_json));
        }
        private string GetClientSid(NamedPipeServerStream pipe){
            string sid="";
            // Impersonating the connected client makes GetCurrent return the caller's identity
            // rather than the service account's.
            pipe.RunAsClient(()=>{sid=WindowsIdentity.GetCurrent().User?.Value ?? "";});
            return sid;
        }
        internal async Task<BrokerResponse> HandleAsync(BrokerRequest request,string sid,CancellationToken token){
            // ping and history_startup are handled before the target check because neither needs a
            // target.
            if(request.Version!=1)return BrokerResponse.Error("unsupported_version","不支持的 Broker 协议版本");
            if(request.Action=="ping")return BrokerResponse.Success("Broker 可用",new{version=1});
            if(request.Action is "history_startup"){
                var history=await RunStartupScriptAsync("history",null,token);
                return BrokerResponse.Success("已读取系统级恢复记录",history);
            }
            if(request.Target is null)return BrokerResponse.Error("missing_target","缺少操作目标");
            // A failed validation throws and turns into action_failed, so preview, disable and
            // preview_restore never reach the script with a target outside the two allowed shapes.
            if(request.Action is not "restore_startup")ValidateTarget(request.Target);
            var hash=TargetHash(request.Target);
            if(request.Action=="preview_disable"){
                CleanupTokens();
                // 24 random bytes give a 48-character upper-case hex token.
                var confirmationToken=Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                var expiry=DateTimeOffset.UtcNow.AddMinutes(3);
                _tokens[confirmationToken]=new(sid,hash,expiry);
                return new BrokerResponse{Ok=true,Code="confirmation_required",Message="仅预览，尚未修改系统",ConfirmationToken=confirmationToken,ExpiresAt=expiry.ToString("O"),Data=new{name=request.Target.Name,source=request.Target.Source,impact=Impact(request.Target),dryRun=true}};
            }
            if(request.Action=="disable_startup"){
                // TryRemove consumes the token before expiry, SID and hash are compared, so a
                // token presented with the wrong target is spent and the client must preview
                // again.
                if(string.IsNullOrWhiteSpace(request.ConfirmationToken) || !_tokens.TryRemove(request.ConfirmationToken,out var pending) || pending.ExpiresAt<DateTimeOffset.UtcNow || pending.Sid!=sid || pending.TargetHash!=hash)return BrokerResponse.Error("confirmation_invalid","确认令牌无效、过期或与目标不匹配");
                var result=await RunStartupScriptAsync("disable",request.Target,token);
                return BrokerResponse.Success("系统级启动项已关闭，并保存恢复记录",result);
            }
            if(request.Action=="preview_restore"){
                // A restore preview needs a record Id, because the Id names which saved record the
                // script restores.
                if(string.IsNullOrWhiteSpace(request.Target.Id))return BrokerResponse.Error("missing_record","恢复记录无效");
                CleanupTokens();
                var confirmationToken=Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                var expiry=DateTimeOffset.UtcNow.AddMinutes(3);
                _tokens[confirmationToken]=new(sid,hash,expiry);
                return new BrokerResponse{Ok=true,Code="confirmation_required",Message="仅预览，尚未恢复启动项",ConfirmationToken=confirmationToken,ExpiresAt=expiry.ToString("O"),Data=new{name=request.Target.Name,impact="恢复该系统级开机启动项。",dryRun=true}};
            }
            if(request.Action=="restore_startup"){
                if(string.IsNullOrWhiteSpace(request.ConfirmationToken) || !_tokens.TryRemove(request.ConfirmationToken,out var pending) || pending.ExpiresAt<DateTimeOffset.UtcNow || pending.Sid!=sid || pending.TargetHash!=hash)return BrokerResponse.Error("confirmation_invalid","确认令牌无效、过期或与恢复记录不匹配");
                var result=await RunStartupScriptAsync("restore",request.Target,token);
                return BrokerResponse.Success("系统级启动项已恢复",result);
            }
            // Actions not listed here end up rejected, including ones whose target passed
            // validation.
            return BrokerResponse.Error("unknown_action","操作不在 Broker 白名单中");
        }
        private static void ValidateTarget(StartupTarget target){
            // The pattern match is exact and case-sensitive, so only these two Run key spellings
            // are accepted.
            var runPath=target.Source is "HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run" or "HKLM:\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Run";
            // A scheduled task needs a name without slashes and a TaskPath that starts with a
            // backslash and contains no "..".
            var taskValid=target.Source=="ScheduledTask" && !string.IsNullOrWhiteSpace(target.Name) && !target.Name.Contains('\\') && !target.Name.Contains('/') && target.TaskPath.StartsWith('\\') && !target.TaskPath.Contains("..");
            if(!runPath && !taskValid)throw new InvalidOperationException("Broker 只接受 HKLM 启动项和非系统登录计划任务");
            // Names must be 1 to 260 characters and commands at most 4096; this holds for Run
            // entries as well as tasks.
            if(target.Name.Length<1 || target.Name.Length>260 || target.Command.Length>4096)throw new InvalidOperationException("目标字段长度无效");
        }
        private async Task<JsonElement> RunStartupScriptAsync(string action,StartupTarget? target,CancellationToken token){
            var script=Path.Combine(AppContext.BaseDirectory,"scripts","manage-startup.ps1");
            if(!File.Exists(script))throw new FileNotFoundException("Broker 工具脚本缺失");
            Directory.CreateDirectory(_config.StateRoot);
            // Base64 keeps the serialized target inside one command-line argument, since its
            // alphabet has no spaces or quotes.
            var payload=target is null?"":Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(target,_json)));
            var argsLine=payload.Length==0?"":" -PayloadBase64 "+payload;
            var pwsh=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"PowerShell","7","pwsh.exe");
            // The default PowerShell 7 install path is preferred, otherwise the name is resolved
            // through the PATH.
            var executable=File.Exists(pwsh)?pwsh:"pwsh.exe";
            var info=new ProcessStartInfo(executable)
            {
                Arguments=$"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{script}\" -Action {action}{argsLine}",
                UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true,
                StandardOutputEncoding=Encoding.UTF8,StandardErrorEncoding=Encoding.UTF8
            };
            // The script receives its backup folder through the environment rather than as an
            // argument.
            info.Environment["SYNOVEL_STATE_ROOT"]=Path.Combine(_config.StateRoot,"startup-backups");
            using var p=Process.Start(info) ?? throw new InvalidOperationException("无法启动受限系统工具");
            var output=await p.StandardOutput.ReadToEndAsync(token);
            var error=await p.StandardError.ReadToEndAsync(token);
            await p.WaitForExitAsync(token);
            // A non-zero exit code surfaces the script's error stream as the failure message, or a
            // generic one when it is empty.
            if(p.ExitCode!=0)throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)?"系统工具失败":error);
            // Only the last non-empty line beginning with '{' is parsed, so earlier output is
            // ignored; for "working\n{"data":1}\n" the second line is used, and output with no
            // such line throws and becomes action_failed.
            var lastLine=output.Split(new[]{"\r\n","\n"},StringSplitOptions.RemoveEmptyEntries).Last(x=>x.TrimStart().StartsWith('{'));
            using var doc=JsonDocument.Parse(lastLine);
            // Clone detaches the element from the document, which is disposed when the method
            // returns.
            return doc.RootElement.GetProperty("data").Clone();
        }
        /// <summary>
        /// Runs only when a preview is issued, so expired entries remain until the next preview;
        /// consuming calls check expiry themselves.
        /// </summary>
        private void CleanupTokens(){
            foreach(var entry in _tokens)
                if(entry.Value.ExpiresAt<DateTimeOffset.UtcNow)_tokens.TryRemove(entry.Key,out _);
        }
        /// <summary>
        /// Joining the fields with newlines keeps, for example, Name "ab" with Command "c" from
        /// hashing the same as Name "a" with Command "bc".
        /// </summary>
        private static string TargetHash(StartupTarget target)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{target.Source}\n{target.TaskPath}\n{target.Name}\n{target.Command}")));
        private static string Impact(StartupTarget target)=>target.Source=="ScheduledTask"?"禁用对应登录计划任务，不删除任务。":"从系统级开机启动列表移除；软件仍可手动打开。";
        /// <summary>
        /// Messages longer than 400 characters keep only their first 400; a 1,000-character script
        /// error returns characters 0 to 399.
        /// </summary>
        private static string SafeMessage(string message){
            // 协议不会回传堆栈或环境变量；校验错误本身已经是面向用户的短句。
            return message.Length<=400?message:message[..400];
        }
        /// <summary>
        /// Binds a pending confirmation to the previewing caller, the exact target and an absolute
        /// UTC expiry.
        /// </summary>
        private sealed record PendingConfirmation(string Sid,string TargetHash,DateTimeOffset ExpiresAt);
    }
}
