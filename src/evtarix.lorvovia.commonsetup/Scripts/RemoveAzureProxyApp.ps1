# RemoveAzureProxyApp.ps1
# Deletes the App Proxy application currentAppId (nothing to do when it is empty).
# Output: nothing (an ApplicationException on failure).
param(
    [string]$path,
    [string]$msGraphToken,
    [string]$aadGraphToken,
    [string]$upn,
    [string]$currentAppId
)

$headers = @{ Authorization = "Bearer $msGraphToken" }

try {
    if (-not [string]::IsNullOrWhiteSpace($currentAppId)) {
        $null = Invoke-RestMethod -Method Delete -Uri "https://graph.microsoft.com/v1.0/applications/$currentAppId" -Headers $headers -ErrorAction Stop
    }
}
catch {
    $message = $_.Exception.Message
    if ($_.ErrorDetails.Message -and -not $message.Contains($_.ErrorDetails.Message)) { $message += ' ' + ($_.ErrorDetails.Message -replace '\s+', ' ') }
    [System.ApplicationException]::new($message)
}
