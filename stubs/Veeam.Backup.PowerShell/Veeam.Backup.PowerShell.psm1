# Stand-in for the Veeam Backup & Replication PowerShell module (not the real product module).
# Connect-VBRServer accepts only a name of this machine (localhost, its host name or a loopback
# address) and remembers it; the Get-* cmdlets describe that server as the only managed server,
# one VMware proxy and one repository running on it.

$script:Server = $null

function Connect-VBRServer {
    param([Parameter(Mandatory)][string]$Server)
    $address = $null
    $isThisMachine = $Server -in @('localhost', [Environment]::MachineName, [System.Net.Dns]::GetHostName()) -or
        ([System.Net.IPAddress]::TryParse($Server, [ref]$address) -and [System.Net.IPAddress]::IsLoopback($address))
    if (-not $isThisMachine) {
        throw "Failed to connect to Veeam Backup & Replication server '$Server': the stand-in serves this machine only."
    }
    $script:Server = $Server
}

function Get-ConnectedServer {
    if (-not $script:Server) { throw 'Not connected to a backup server. Run Connect-VBRServer first.' }
    $script:Server
}

function Get-VBRServer {
    [pscustomobject]@{ Name = (Get-ConnectedServer); Type = 'Windows'; Description = 'Backup server (stand-in: this machine)' }
}

function Get-VBRViProxy {
    [pscustomobject]@{ Name = 'VMware Backup Proxy'; Host = [pscustomobject]@{ Name = (Get-ConnectedServer) }; Description = 'Created by the stand-in' }
}

function Get-VBRHvProxy { }

function Get-VBRRepository {
    [pscustomobject]@{
        Name = 'Default Backup Repository'
        Path = [System.IO.Path]::Combine([System.IO.Path]::GetTempPath(), 'Backup')
        Host = [pscustomobject]@{ Name = (Get-ConnectedServer) }
        Description = 'Created by the stand-in'
    }
}

function Get-VBRBackupRepository { Get-VBRRepository }
