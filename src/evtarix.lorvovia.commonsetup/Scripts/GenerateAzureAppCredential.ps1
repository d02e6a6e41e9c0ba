# GenerateAzureAppCredential.ps1
# Adds a new password credential (random secret) to the application appId through
# Azure AD Graph, keeping the existing ones.
# Output: the secret only. The caller reads the first output as the secret, so a
# failure is thrown (ApplicationException) rather than written.
param(
    [string]$path,
    [string]$accessToken,
    [string]$accountId,
    [string]$appId
)

$headers = @{ Authorization = "Bearer $accessToken" }
$root = 'https://graph.windows.net/myorganization'

try {
    $filter = [uri]::EscapeDataString("appId eq '$appId'")
    $app = (Invoke-RestMethod -Method Get -Uri "$root/applications?api-version=1.6&`$filter=$filter" -Headers $headers -ErrorAction Stop).value | Select-Object -First 1
    if (-not $app) { throw "Application '$appId' not found." }

    # 32 random bytes, base64: a 44 character secret
    $bytes = [byte[]]::new(32)
    [System.Security.Cryptography.RandomNumberGenerator]::Fill($bytes)
    $secret = [Convert]::ToBase64String($bytes)

    $now = [DateTime]::UtcNow
    $credential = [ordered]@{
        keyId     = [guid]::NewGuid().ToString()
        startDate = $now.ToString('o')
        endDate   = $now.AddYears(2).ToString('o')
        value     = $secret
    }
    $credentials = @($app.passwordCredentials | Where-Object { $_ }) + $credential

    $body = @{ passwordCredentials = $credentials } | ConvertTo-Json -Depth 5
    $null = Invoke-RestMethod -Method Patch -Uri "$root/applications/$($app.objectId)?api-version=1.6" -Headers $headers `
        -ContentType 'application/json; charset=utf-8' -Body $body -ErrorAction Stop

    $secret
}
catch {
    $message = $_.Exception.Message
    if ($_.ErrorDetails.Message -and -not $message.Contains($_.ErrorDetails.Message)) { $message += ' ' + ($_.ErrorDetails.Message -replace '\s+', ' ') }
    throw [System.ApplicationException]::new($message)
}
