# CheckAzureProxyApp.ps1
# Looks for the App Proxy application published on internalUrl.
# Output: application id, external URL, True/False. When there is none: an empty id,
# the external URL it would get, False (an ApplicationException on failure).
param(
    [string]$path,
    [string]$msGraphToken,
    [string]$aadGraphToken,
    [string]$upn,
    [string]$internalUrl
)

$headers = @{ Authorization = "Bearer $msGraphToken" }

try {
    # Application name: last segment of the internal URL (LorvoviacAPI for http://localhost/LorvoviacAPI/)
    $internal = [uri]$internalUrl
    $name = $internal.AbsolutePath.Trim('/').Split('/')[-1]
    if (-not $name) { $name = $internal.Host }

    # External URL: https://<name>-<tenant>.msappproxy.net/, tenant = initial domain without .onmicrosoft.com
    $organization = (Invoke-RestMethod -Method Get -Uri 'https://graph.microsoft.com/v1.0/organization' -Headers $headers -ErrorAction Stop).value | Select-Object -First 1
    $initialDomain = ($organization.verifiedDomains | Where-Object { $_.isInitial } | Select-Object -First 1).name
    if (-not $initialDomain) { throw "Initial domain not found." }
    $tenant = $initialDomain -replace '\.onmicrosoft\.com$', ''
    $externalUrl = "https://$name-$tenant.msappproxy.net/".ToLowerInvariant()

    $found = $null
    $uri = 'https://graph.microsoft.com/beta/applications?$select=id,displayName,onPremisesPublishing'
    while ($uri -and -not $found) {
        $page = Invoke-RestMethod -Method Get -Uri $uri -Headers $headers -ErrorAction Stop
        $found = $page.value | Where-Object {
            $_.onPremisesPublishing -and $_.onPremisesPublishing.internalUrl -and
            $_.onPremisesPublishing.internalUrl.TrimEnd('/') -eq $internalUrl.TrimEnd('/')
        } | Select-Object -First 1
        $uri = $page.'@odata.nextLink'
    }

    if ($found) {
        if ($found.onPremisesPublishing.externalUrl) { $externalUrl = $found.onPremisesPublishing.externalUrl }
        [string]$found.id
        $externalUrl
        $true
    }
    else {
        ''
        $externalUrl
        $false
    }
}
catch {
    $message = $_.Exception.Message
    if ($_.ErrorDetails.Message -and -not $message.Contains($_.ErrorDetails.Message)) { $message += ' ' + ($_.ErrorDetails.Message -replace '\s+', ' ') }
    [System.ApplicationException]::new($message)
}
