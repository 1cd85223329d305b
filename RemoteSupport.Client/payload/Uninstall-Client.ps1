# Takes the client off this computer: runs the installed client beside this script with --remove,
# as administrator, and ends with its exit code.
$client = Join-Path $PSScriptRoot 'RemoteSupport.Client.exe'
$removal = Start-Process -FilePath $client -ArgumentList '--remove' -Verb RunAs -Wait -PassThru
exit $removal.ExitCode
