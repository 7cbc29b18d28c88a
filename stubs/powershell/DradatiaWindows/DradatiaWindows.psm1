# Stand-in for Windows (not part of the program): the Windows cmdlets the program runs through
# PowerShell, over the same state as the WMI, registry and Win32 stand-ins: the JSON files in
# $env:DRADATIA_WINSTATE (default /tmp/dradatia-windows), described in stubs/windows/winstate.py.
# Reads parse the JSON here; changes go through winstate.py, which takes the state lock.

$script:WinStatePy = Join-Path $PSScriptRoot '../../windows/winstate.py'

function Get-WinStateFolder
{
    if ($env:DRADATIA_WINSTATE) { $env:DRADATIA_WINSTATE } else { '/tmp/dradatia-windows' }
}

function Read-WinState([string]$RelativePath)
{
    $path = Join-Path (Get-WinStateFolder) $RelativePath
    if (-not (Test-Path -LiteralPath $path)) { return @() }
    $text = Get-Content -LiteralPath $path -Raw
    if ([string]::IsNullOrWhiteSpace($text)) { return @() }
    # -NoEnumerate keeps a one-element array an array; the items are written out one by one.
    foreach ($item in ($text | ConvertFrom-Json -NoEnumerate)) { $item }
}

function Invoke-WinState
{
    $output = & python3 $script:WinStatePy @args 2>&1
    [pscustomobject]@{ ExitCode = $LASTEXITCODE; Output = ($output | Out-String).Trim() }
}

function Get-Printer
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name = @('*'))
    $printers = @(Read-WinState 'wmi/Win32_Printer.json')
    foreach ($pattern in $Name)
    {
        $found = @($printers | Where-Object { $_.DeviceID -like $pattern })
        if ($found.Count -eq 0 -and -not [System.Management.Automation.WildcardPattern]::ContainsWildcardCharacters($pattern))
        {
            Write-Error -Message "No MSFT_Printer objects found with property 'Name' equal to '$pattern'." -Category ObjectNotFound
        }
        foreach ($p in $found)
        {
            [pscustomobject]@{ Name = $p.DeviceID; DriverName = $p.DriverName; PortName = $p.PortName; Default = [bool]$p.Default; Type = 0; Location = $p.Location }
        }
    }
}

function Add-Printer
{
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][string]$IppURL)
    $result = Invoke-WinState add-ipp-printer $IppURL
    if ($result.ExitCode -ne 0)
    {
        Write-Error -Message "The specified printer was not found. $($result.Output)" -Category ObjectNotFound
    }
}

function Get-PrinterDriver
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name = @('*'))
    $drivers = @(Read-WinState 'wmi/Win32_PrinterDriver.json')
    foreach ($pattern in $Name)
    {
        $found = @($drivers | Where-Object { $_.Name -like $pattern })
        if ($found.Count -eq 0 -and -not [System.Management.Automation.WildcardPattern]::ContainsWildcardCharacters($pattern))
        {
            Write-Error -Message "The specified printer driver was not found: $pattern" -Category ObjectNotFound
        }
        foreach ($d in $found)
        {
            [pscustomobject]@{
                Name = $d.Name; PrinterEnvironment = $d.SupportedPlatform; MajorVersion = $d.Version; Version = $d.Version
                InfPath = $d.InfName; DriverPath = $d.DriverPath
            }
        }
    }
}

function Add-PrinterDriver
{
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string]$Name, [string]$InfPath)
    if (-not $InfPath)
    {
        # Without -InfPath the driver comes from a package already in the driver store.
        $InfPath = Read-WinState 'driverstore.json' | Where-Object {
            (Test-Path -LiteralPath $_.OriginalFileName) -and (Get-Content -LiteralPath $_.OriginalFileName -Raw) -like "*`"$Name`"*"
        } | Select-Object -Last 1 -ExpandProperty OriginalFileName
    }
    $result = Invoke-WinState add-driver $Name "$InfPath"
    if ($result.ExitCode -ne 0)
    {
        Write-Error -Message "The specified driver does not exist in the driver store ($Name). $($result.Output)" -Category ObjectNotFound
    }
}

function Get-PnpDevice
{
    [CmdletBinding()]
    param([string[]]$InstanceId = @('*'))
    foreach ($d in (Read-WinState 'pnp.json'))
    {
        if ($InstanceId | Where-Object { $d.InstanceId -like $_ })
        {
            [pscustomobject]@{ Name = $d.Name; FriendlyName = $d.FriendlyName; InstanceId = $d.InstanceId; Class = $d.Class; Status = $d.Status }
        }
    }
}

function Get-PnpDeviceProperty
{
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string[]]$InstanceId, [Parameter(Position = 1)][string[]]$KeyName = @('*'))
    $devices = @(Read-WinState 'pnp.json')
    foreach ($id in $InstanceId)
    {
        $device = $devices | Where-Object { $_.InstanceId -eq $id } | Select-Object -First 1
        if (-not $device)
        {
            Write-Error -Message "No matching Win32_PnPEntity objects found by CIM query for instances of the ROOT\cimv2\Win32_PnPEntity class on the  CIM server: SELECT * FROM Win32_PnPEntity WHERE ((DeviceId LIKE '$id'))." -Category ObjectNotFound
            continue
        }
        foreach ($p in $device.Properties)
        {
            if ($KeyName | Where-Object { $p.KeyName -like $_ })
            {
                [pscustomobject]@{ InstanceId = $device.InstanceId; KeyName = $p.KeyName; Type = 'String'; Data = $p.Data }
            }
        }
    }
}

function New-AppxObject($Package)
{
    $object = [pscustomobject]@{
        Name = $Package.Name; Publisher = $Package.Publisher; Version = $Package.Version
        PackageFullName = $Package.PackageFullName; InstallLocation = $Package.InstallLocation
    }
    # An AppxPackage reads as its full name when put in a string.
    $object | Add-Member -MemberType ScriptMethod -Name ToString -Value { $this.PackageFullName } -Force
    $object
}

function Get-AppxPackage
{
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name = '*')
    foreach ($p in (Read-WinState 'appx.json'))
    {
        if ($p.Name -like $Name) { New-AppxObject $p }
    }
}

function Add-AppxPackage
{
    [CmdletBinding()]
    param([Parameter(Mandatory = $true)][string]$AppInstallerFile)
    $result = Invoke-WinState appx-add $AppInstallerFile
    if ($result.ExitCode -ne 0)
    {
        throw "Deployment failed with HRESULT: $($result.Output)"
    }
}

function Remove-AppxPackage
{
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][string]$Package)
    $result = Invoke-WinState appx-remove $Package
    if ($result.ExitCode -ne 0)
    {
        throw "Deployment failed with HRESULT: $($result.Output)"
    }
}

function Get-AppxLog
{
    [CmdletBinding()]
    param([string]$ActivityId)
    foreach ($entry in (Read-WinState 'appxlog.json'))
    {
        if (-not $ActivityId -or $entry.ActivityId -eq $ActivityId)
        {
            [pscustomobject]@{ Time = $entry.Time; ID = $entry.ID; Message = $entry.Message; ActivityId = $entry.ActivityId }
        }
    }
}

function Get-CimInstance
{
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][Alias('Class')][string]$ClassName)
    switch ($ClassName)
    {
        'Win32_OperatingSystem'
        {
            $arch = [System.Runtime.InteropServices.RuntimeInformation]::OSArchitecture
            $osArchitecture = switch ($arch) { 'Arm64' { 'ARM 64-bit Processor' } 'X64' { '64-bit' } default { '32-bit' } }
            [pscustomobject]@{ Caption = 'Microsoft Windows'; OSArchitecture = $osArchitecture }
        }
        'Win32_USBHub'
        {
            # The USB devices of this machine, named as Windows names them.
            foreach ($dir in (Get-ChildItem -Path '/sys/bus/usb/devices' -ErrorAction SilentlyContinue))
            {
                $vendorFile = Join-Path $dir.FullName 'idVendor'
                if (-not (Test-Path -LiteralPath $vendorFile)) { continue }
                $vendor = (Get-Content -LiteralPath $vendorFile -Raw).Trim().ToUpperInvariant()
                $product = (Get-Content -LiteralPath (Join-Path $dir.FullName 'idProduct') -Raw).Trim().ToUpperInvariant()
                $serialFile = Join-Path $dir.FullName 'serial'
                $serial = if (Test-Path -LiteralPath $serialFile) { (Get-Content -LiteralPath $serialFile -Raw).Trim() } else { $dir.Name }
                $nameFile = Join-Path $dir.FullName 'product'
                $name = if (Test-Path -LiteralPath $nameFile) { (Get-Content -LiteralPath $nameFile -Raw).Trim() } else { 'USB Device' }
                $id = "USB\VID_$vendor&PID_$product\$serial"
                [pscustomobject]@{ Name = $name; DeviceID = $id; PNPDeviceID = $id }
            }
        }
        default
        {
            $file = Join-Path (Get-WinStateFolder) "wmi/$ClassName.json"
            if (Test-Path -LiteralPath $file) { Read-WinState "wmi/$ClassName.json" }
            else { Write-Error -Message "Invalid class '$ClassName'" -Category MetadataError }
        }
    }
}

function Get-WmiObject
{
    [CmdletBinding()]
    param([Parameter(Mandatory = $true, Position = 0)][Alias('ClassName')][string]$Class)
    Get-CimInstance -ClassName $Class
}

function Get-WindowsDriver
{
    [CmdletBinding()]
    param([switch]$All, [switch]$Online)
    if (-not $Online) { throw 'Only the running Windows (-Online) is served.' }
    foreach ($d in (Read-WinState 'driverstore.json'))
    {
        [pscustomobject]@{
            Driver = $d.Driver; OriginalFileName = $d.OriginalFileName; Inbox = $false; ClassName = $d.ClassName
            ProviderName = $d.ProviderName; Date = $d.Date; Version = $d.Version
        }
    }
}
