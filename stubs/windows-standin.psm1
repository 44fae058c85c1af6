# Stand-in for the Windows registry (HKLM: values) and the ScheduledTasks module, so that scripts/manage-startup.ps1
# runs off Windows. Plain files under $env:SYNOVEL_STUB_ROOT: HKLM/<key path>/<value name> holds a value's data,
# Tasks/<task path>/<task name> holds a task's state (Ready or Disabled). Other paths go on to the real cmdlets.
function Get-StandInPath([string]$Path){Join-Path $env:SYNOVEL_STUB_ROOT ($Path -replace ':','' -replace '\\','/')}
function Get-ItemProperty{[CmdletBinding()]param([string]$Path,[string]$Name)
    if($Path -notlike 'HKLM:*'){return Microsoft.PowerShell.Management\Get-ItemProperty @PSBoundParameters}
    $file=Join-Path (Get-StandInPath $Path) $Name
    if(Test-Path -LiteralPath $file){[pscustomobject]@{$Name=Get-Content -LiteralPath $file -Raw}}else{Write-Error "Property $Name does not exist at path $Path."}}
function Set-ItemProperty{[CmdletBinding()]param([string]$Path,[string]$Name,$Value)
    if($Path -notlike 'HKLM:*'){return Microsoft.PowerShell.Management\Set-ItemProperty @PSBoundParameters}
    Set-Content -LiteralPath (Join-Path (Get-StandInPath $Path) $Name) -Value $Value -NoNewline}
function Remove-ItemProperty{[CmdletBinding()]param([string]$Path,[string]$Name)
    if($Path -notlike 'HKLM:*'){return Microsoft.PowerShell.Management\Remove-ItemProperty @PSBoundParameters}
    Remove-Item -LiteralPath (Join-Path (Get-StandInPath $Path) $Name)}
function Set-TaskState([string]$TaskPath,[string]$TaskName,[string]$State){
    $file=Join-Path (Get-StandInPath "Tasks$TaskPath") $TaskName
    if(-not (Test-Path -LiteralPath $file)){throw "No scheduled task $TaskPath$TaskName."}
    Set-Content -LiteralPath $file -Value $State -NoNewline}
function Disable-ScheduledTask([string]$TaskPath,[string]$TaskName){Set-TaskState $TaskPath $TaskName Disabled}
function Enable-ScheduledTask([string]$TaskPath,[string]$TaskName){Set-TaskState $TaskPath $TaskName Ready}
Export-ModuleMember -Function *-ItemProperty,*-ScheduledTask
