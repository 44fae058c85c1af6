# EvteRen 的系统级启动项工具：读取恢复记录、关闭 HKLM Run 值或登录计划任务、按记录恢复。
# 记录是 $env:SYNOVEL_STATE_ROOT 下的 <id>.json；成功时 stdout 输出一行 {"data":…}，失败时只在 stderr 写原因并退出 1。
param([Parameter(Mandatory)][ValidateSet('history','disable','restore')][string]$Action,[string]$PayloadBase64)
$ErrorActionPreference='Stop'
[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false)
function Write-Answer($data){ConvertTo-Json -InputObject @{data=$data} -Compress -Depth 5}
try{
    $root=$env:SYNOVEL_STATE_ROOT
    if(-not $root){throw '未设置恢复记录目录'}
    $null=New-Item -ItemType Directory -Force -Path $root
    $target=if($PayloadBase64){[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($PayloadBase64))|ConvertFrom-Json}
    switch($Action){
        'history'{Write-Answer @(Get-ChildItem -LiteralPath $root -Filter *.json|ForEach-Object{Get-Content -LiteralPath $_.FullName -Raw|ConvertFrom-Json}|Sort-Object disabledAt -Descending)}
        'disable'{
            $id=[guid]::NewGuid().ToString('N')
            $file=Join-Path $root "$id.json"
            $command=$target.command
            if($target.source -ne 'ScheduledTask'){
                $command=(Get-ItemProperty -Path $target.source -Name $target.name -ErrorAction SilentlyContinue).($target.name)
                if($null -eq $command){throw '未找到该启动项'}
            }
            $record=[ordered]@{kind=$target.kind;id=$id;name=$target.name;command=$command;source=$target.source;taskPath=$target.taskPath;backupPath=$file;disabledAt=[DateTime]::UtcNow.ToString('o')}
            ConvertTo-Json $record -Compress|Set-Content -LiteralPath $file -Encoding utf8
            if($target.source -eq 'ScheduledTask'){Disable-ScheduledTask -TaskPath $target.taskPath -TaskName $target.name|Out-Null}
            else{Remove-ItemProperty -Path $target.source -Name $target.name}
            Write-Answer $record
        }
        'restore'{
            if($target.id -cnotmatch '^[0-9a-f]{32}\z'){throw '恢复记录无效'}
            $file=Join-Path $root "$($target.id).json"
            if(-not (Test-Path -LiteralPath $file)){throw '恢复记录不存在'}
            $record=Get-Content -LiteralPath $file -Raw|ConvertFrom-Json
            if($record.source -eq 'ScheduledTask'){Enable-ScheduledTask -TaskPath $record.taskPath -TaskName $record.name|Out-Null}
            else{Set-ItemProperty -Path $record.source -Name $record.name -Value $record.command}
            Remove-Item -LiteralPath $file
            Write-Answer $record
        }
    }
}catch{[Console]::Error.Write($_.Exception.Message);exit 1}
