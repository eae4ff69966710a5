# Checks the Authenticode signature of the downloaded WebView2 runtime installer. Exits 0 only when
# the signature is valid and the signer's subject has O=Microsoft Corporation; otherwise exits 1.
param([Parameter(Mandatory = $true)][string]$TargetFile)
$ErrorActionPreference = "Stop"
$signature = Get-AuthenticodeSignature -LiteralPath $TargetFile
$subject = if ($signature.SignerCertificate) { $signature.SignerCertificate.Subject } else { "" }
Write-Output ("Status=" + $signature.Status + "; Signer=" + $subject)
if ($signature.Status -eq "Valid" -and $subject -match "(^|,\s*)O=Microsoft Corporation(\s*,|$)") { exit 0 }
exit 1
