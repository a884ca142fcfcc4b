# Stand-in for the Windows cmdlets that the program's PowerShell scripts call and PowerShell on
# Linux lacks. Each class's instances come from <class>.json (a JSON array) in the machine folder
# named by WINDOWS_MACHINE, by default stubs/sample-machine; no file means no instances. The cmdlets
# filter only as the real ones' parameters do.

function Read-Instances([string]$Class) {
    $folder = if ($env:WINDOWS_MACHINE) { $env:WINDOWS_MACHINE } else { Join-Path $PSScriptRoot '../sample-machine' }
    $file = Join-Path $folder "$Class.json"
    if (Test-Path -LiteralPath $file) { Get-Content -LiteralPath $file -Raw | ConvertFrom-Json }
}

function Get-CimInstance {
    param([Parameter(Mandatory, Position = 0)][string]$ClassName)
    Read-Instances $ClassName
}

function Get-PhysicalDisk {
    [CmdletBinding()] param()
    Read-Instances 'MSFT_PhysicalDisk'
}

function Get-StorageReliabilityCounter {
    [CmdletBinding()] param([Parameter(Mandatory, ValueFromPipeline)]$PhysicalDisk)
    process { Read-Instances 'MSFT_StorageReliabilityCounter' | Where-Object DeviceId -eq $PhysicalDisk.DeviceId }
}

# Events are read from EventLogRecord.json. TimeCreated is a date, or a negative time span such as
# "-1.02:00:00" counted back from now, so that a sample stays within recent days. Newest come first.
function Get-WinEvent {
    [CmdletBinding()] param([Parameter(Mandatory)][hashtable]$FilterHashtable, [long]$MaxEvents = [long]::MaxValue)
    $f = $FilterHashtable
    $events = @(Read-Instances 'EventLogRecord' | ForEach-Object {
            $t = $_.TimeCreated
            $_.TimeCreated = if ("$t".StartsWith('-')) { (Get-Date) + [timespan]"$t" } else { [datetime]$t }
            $_
        } | Where-Object {
            (-not $f.LogName -or $_.LogName -in @($f.LogName)) -and (-not $f.Level -or $_.Level -in @($f.Level)) -and
            (-not $f.StartTime -or $_.TimeCreated -ge $f.StartTime)
        } | Sort-Object TimeCreated -Descending | Select-Object -First $MaxEvents)
    if ($events.Count -eq 0) {
        $PSCmdlet.WriteError([System.Management.Automation.ErrorRecord]::new(
                [Exception]::new('No events were found that match the specified selection criteria.'),
                'NoMatchingEventsFound', [System.Management.Automation.ErrorCategory]::ObjectNotFound, $null))
    }
    $events
}
