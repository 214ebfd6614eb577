# ACT! PowerShell bridge of the LormeVio connector (ActFrameworkDirectoryClient). Reads one JSON
# request (ActPowerShellRequest) on standard input, loads the ACT! SDK assembly it names, signs in to
# the database of its .pad file and writes one JSON response (ActPowerShellResponse) to standard
# output: { success, message, metadata, contacts, items, historyTypes, users, groups, historyId }.
# Actions: test, history-types, users, contacts, contact-list, company-list, phone-lookup, groups,
# group-members, activity, history, create-contact.

$ErrorActionPreference = 'Stop'

function Get-Digits([string]$value) { return (($value -replace '\D', '')) }

# 3: same digits, 2: one number ends with the other (at least 7 digits), 0: no match.
function Get-PhoneScore([string]$left, [string]$right) {
    if (-not $left -or -not $right) { return 0 }
    if ($left -eq $right) { return 3 }
    if ([Math]::Min($left.Length, $right.Length) -ge 7 -and ($left.EndsWith($right) -or $right.EndsWith($left))) { return 2 }
    return 0
}

function Test-Contains([string]$value, [string]$query) {
    return [bool]$value -and $value.IndexOf($query, [StringComparison]::OrdinalIgnoreCase) -ge 0
}

function Get-Text($value) { if ($null -eq $value) { return '' } return ([string]$value).Trim() }

function Read-Date($value) {
    if ($value -is [DateTime]) { return $value.ToLocalTime() }
    return [DateTimeOffset]::Parse([string]$value, [Globalization.CultureInfo]::InvariantCulture).LocalDateTime
}

# One contact or company of the SDK as a list item (ActDirectoryListItem, plus its mobile number),
# read through its field descriptors.
function ConvertTo-Item($entity, [string]$entityType, $fields, $companies) {
    $numbers = New-Object System.Collections.Generic.List[string]
    $mobile = ''; $email = ''; $companyText = ''
    foreach ($field in $fields) {
        $value = Get-Text $field.GetValue($entity)
        if (-not $value) { continue }
        if ("$($field.ACTFieldType)" -eq 'PhoneNumber') {
            if (-not $numbers.Contains($value)) { $numbers.Add($value) }
            if ($field.Name -like '*Mobil*') { $mobile = $value }
        }
        elseif ($field.Name -like '*mail*') { $email = $value }
        elseif ($field.Name -like '*Company*') { $companyText = $value }
    }

    if ($entityType -eq 'company') {
        $name = Get-Text $entity.Name; $companyName = $name; $linkedCompanyId = $null
    }
    else {
        $name = Get-Text $entity.FullName
        $linked = $companies | Where-Object { $_.ID -eq $entity.CompanyID -and $entity.CompanyID -ne [Guid]::Empty } | Select-Object -First 1
        $companyName = if ($linked) { Get-Text $linked.Name } else { $companyText }
        $linkedCompanyId = if ($linked) { $linked.ID.ToString('D') } else { $null }
    }

    return [ordered]@{
        entityType = $entityType; name = $name; companyName = $companyName
        primaryNumber = $(if ($numbers.Count -gt 0) { $numbers[0] } else { $null }); phoneNumbers = $numbers.ToArray()
        email = $email; info = $(if ($companyName) { "$companyName | ACT! SDK" } else { 'ACT! SDK' })
        externalId = $entity.ID.ToString('D'); linkedCompanyId = $linkedCompanyId; starred = $false; mobile = $mobile
    }
}

function Get-ContactItems { return @($framework.Contacts.GetContacts() | ForEach-Object { ConvertTo-Item $_ 'contact' $contactFields $allCompanies }) }

function Get-CompanyItems { return @($allCompanies | ForEach-Object { ConvertTo-Item $_ 'company' $companyFields $allCompanies }) }

function Select-Query($items, [string]$query, [int]$take) {
    $query = Get-Text $query
    $found = @($items | Where-Object { $_.phoneNumbers.Count -gt 0 })
    if ($query -and $query -ne '*') {
        $found = @($found | Where-Object {
            $item = $_
            @($item.name, $item.companyName, $item.email, $item.info, $item.externalId, $item.linkedCompanyId) + $item.phoneNumbers |
                Where-Object { Test-Contains $_ $query } | Select-Object -First 1
        })
    }
    return @($found | Select-Object -First ([Math]::Max(1, [Math]::Min($take, 1000))))
}

# The contacts and companies whose numbers match, best match first, contacts before companies.
function Find-ByPhone([string]$phoneNumber) {
    $digits = Get-Digits $phoneNumber
    $scored = @(@(Get-ContactItems) + @(Get-CompanyItems) | ForEach-Object {
        $item = $_
        $score = ($item.phoneNumbers | ForEach-Object { Get-PhoneScore $digits (Get-Digits $_) } | Measure-Object -Maximum).Maximum
        if ($score -gt 0) { [pscustomobject]@{ Item = $item; Score = $score; Order = [int]($item.entityType -ne 'contact'); Name = $item.name } }
    })
    return @($scored | Sort-Object -Property @{ Expression = 'Score'; Descending = $true }, 'Order', 'Name' | ForEach-Object { $_.Item })
}

function Get-Field($fields, [string]$pattern, [string]$type) {
    return $fields | Where-Object { $_.Name -like $pattern -and "$($_.ACTFieldType)" -eq $type } | Select-Object -First 1
}

$response = [ordered]@{ success = $false; message = ''; metadata = [ordered]@{} }
try {
    $stdin = New-Object System.IO.StreamReader([Console]::OpenStandardInput(), (New-Object System.Text.UTF8Encoding $false))
    $request = $stdin.ReadToEnd() | ConvertFrom-Json
    $response.metadata.sdkTransport = 'powershell'
    $response.metadata.sdkAssemblyPath = [string]$request.assemblyPath

    Add-Type -Path $request.assemblyPath
    $framework = New-Object Act.Framework.ActFramework
    $framework.LogOn([string]$request.padFilePath, [string]$request.username, [string]$request.password)
    $response.metadata.sdkDatabase = [string]$request.databaseName
    $contactFields = @($framework.Contacts.GetContactFieldDescriptors())
    $companyFields = @($framework.Companies.GetCompanyFieldDescriptors())
    $allCompanies = @($framework.Companies.GetCompanies())
    $take = if ($request.take) { [int]$request.take } else { 1000 }

    switch ($request.action) {
        'test' {
            $count = @($framework.Contacts.GetContacts()).Count
            $response.metadata.contactsSampled = "$count"
            $response.message = "ACT! SDK verbunden ($count Kontakte)."
        }
        'history-types' {
            $response.historyTypes = @($framework.Histories.GetHistoryTypes() | ForEach-Object {
                [ordered]@{ id = [int]$_.ID; name = [string]$_.Name; description = [string]$_.Description; isCallHistory = ($_.ID -eq 0 -or $_.ID -eq 1) }
            } | Sort-Object { $_.id })
            $response.message = "ACT! History-Typen geladen ($($response.historyTypes.Count) Typen)."
        }
        'users' {
            $response.users = @($framework.Users.GetUsers() | ForEach-Object {
                $displayName = if ($_.FullName) { [string]$_.FullName } else { [string]$_.UserName }
                [ordered]@{ id = $_.ID.ToString('D'); displayName = $displayName; userName = [string]$_.UserName; fullName = [string]$_.FullName; email = [string]$_.Email }
            })
            $response.message = "ACT! SDK User geladen ($($response.users.Count) User)."
        }
        'contacts' {
            $response.contacts = @(Select-Query (Get-ContactItems) $request.query $take | ForEach-Object {
                [ordered]@{
                    name = $_.name; number = $_.primaryNumber; phone = $(if ($_.phoneNumbers.Count -gt 1) { $_.phoneNumbers[1] } else { '' })
                    mobile = $_.mobile; email = $_.email; info = $_.info; externalId = $_.externalId; recordUrl = ''; starred = $false
                }
            })
            $response.message = "ACT! SDK Kontakte geladen ($($response.contacts.Count) Kontakte)."
        }
        { $_ -in 'contact-list', 'company-list' } {
            $all = if ($request.action -eq 'company-list') { Get-CompanyItems } else { Get-ContactItems }
            $response.items = @(Select-Query $all $request.query $take)
            $label = if ($request.action -eq 'company-list') { 'ACT! Firmenliste geladen' } else { 'ACT! Kontaktliste geladen' }
            $response.message = "$label ($($response.items.Count) Einträge)."
        }
        'phone-lookup' {
            $phoneNumber = Get-Text $request.query
            $response.items = @(Find-ByPhone $phoneNumber | Select-Object -First $take)
            $response.metadata.matchCount = "$($response.items.Count)"
            $response.message = if ($response.items.Count -gt 0) { "ACT!-Treffer für $phoneNumber gefunden ($($response.items.Count) Treffer)." } else { "Kein passender ACT!-Treffer für $phoneNumber gefunden." }
        }
        'groups' {
            $query = Get-Text $request.query
            $response.groups = @($framework.Groups.GetGroups() |
                Where-Object { -not $query -or $query -eq '*' -or (Test-Contains $_.Name $query) -or (Test-Contains $_.Description $query) } |
                Select-Object -First ([Math]::Max(1, $take)) |
                ForEach-Object { [ordered]@{ id = $_.ID.ToString('D'); name = [string]$_.Name; description = [string]$_.Description } })
            $response.message = "ACT! Gruppen geladen ($($response.groups.Count) Gruppen)."
        }
        'group-members' {
            $group = $framework.Groups.GetGroups() | Where-Object { $_.ID.ToString('D') -eq (Get-Text $request.query) } | Select-Object -First 1
            if (-not $group) { throw "ACT!-Gruppe $($request.query) wurde nicht gefunden." }
            $response.items = @($group.GetContacts() | ForEach-Object { ConvertTo-Item $_ 'contact' $contactFields $allCompanies })
            $response.message = "ACT! Gruppen-Mitglieder geladen ($($response.items.Count) Kontakte)."
        }
        'history' {
            $history = $request.historyRequest
            $phoneNumber = Get-Text $history.phoneNumber
            $targets = @(Find-ByPhone $phoneNumber)
            $response.metadata.historyTargetCount = "$($targets.Count)"
            if ($targets.Count -eq 0) {
                $response.metadata.historySkipped = 'no-match'
                $response.message = "Keine passenden ACT!-Datensätze für $phoneNumber gefunden."
                break
            }

            $contactIds = [Guid[]]@($targets | Where-Object { $_.entityType -eq 'contact' } | ForEach-Object { [Guid]$_.externalId })
            $companyIds = [Guid[]]@($targets | ForEach-Object { if ($_.entityType -eq 'company') { $_.externalId } else { $_.linkedCompanyId } } | Where-Object { $_ } | Sort-Object -Unique)
            $types = @($framework.Histories.GetHistoryTypes())
            $type = @($types | Where-Object { $_.ID -eq $request.historyTypeId }) + @($types | Where-Object { $_.ID -eq 1 }) + $types | Select-Object -First 1
            $start = Read-Date $history.startedAt
            $end = if ($history.endedAt) { Read-Date $history.endedAt } else { $start.AddSeconds([Math]::Max([int]$history.durationSeconds, 0)) }
            $regarding = Get-Text $history.regarding
            if (-not $regarding) {
                $completed = $history.answeredAt -or [int]$history.durationSeconds -gt 0
                $regarding = if ($history.entryKind -eq 'recording') { "Audio-Mitschnitt $phoneNumber" } elseif ($completed) { "Anruf erfolgt $phoneNumber" } else { "Anruf versucht $phoneNumber" }
            }
            $details = Get-Text $history.details
            if (-not $details) {
                $details = "Art: $($history.entryKind)`r`nQuelle: $($history.source)`r`nRufnummer: $phoneNumber`r`nRichtung: $($history.direction)`r`nDauer: $($history.durationSeconds)s"
            }

            $created = $framework.Histories.CreateHistory(
                $framework.Contacts.GetContactsByID($null, $contactIds), $null, $framework.Companies.GetCompaniesByID($null, $companyIds),
                $type, $start, $end, $regarding, $details, $framework.CurrentUser.ID)
            $response.historyId = $created.ID.ToString('D')
            $response.metadata.actHistoryTypeId = "$($type.ID)"
            $response.metadata.actHistoryRegarding = $regarding
            $response.message = 'ACT!-Historie wurde über die PowerShell-Bridge erstellt.'
        }
        'activity' {
            $activity = $request.activityRequest
            $phoneNumber = Get-Text $activity.phoneNumber
            $contactIds = [Guid[]]@(Find-ByPhone $phoneNumber | Where-Object { $_.entityType -eq 'contact' } | ForEach-Object { [Guid]$_.externalId })
            if ($contactIds.Count -eq 0) {
                $response.metadata.activitySkipped = 'no-match'
                $response.message = "Keine passenden ACT!-Kontakte für $phoneNumber gefunden."
                break
            }

            $userId = $framework.CurrentUser.ID
            $scheduledFor = Get-Text $activity.scheduledForUserId
            if ($scheduledFor) { $userId = [Guid]$scheduledFor }
            $subject = Get-Text $activity.subject
            if (-not $subject) { $subject = "Rückruf $phoneNumber" }
            $created = $framework.Activities.CreateActivity($framework.Contacts.GetContactsByID($null, $contactIds), [DateTime]::Now, $subject, (Get-Text $activity.priority), $userId)
            $response.historyId = $created.ID.ToString('D')
            $response.message = 'ACT!-Tätigkeit wurde über die PowerShell-Bridge angelegt.'
        }
        'create-contact' {
            $form = $request.contactRequest
            $companyName = Get-Text $form.company
            $fullName = ((Get-Text $form.firstName) + ' ' + (Get-Text $form.lastName)).Trim()
            if (-not $fullName) { $fullName = $companyName }
            $company = $allCompanies | Where-Object { $companyName -and $_.Name -eq $companyName } | Select-Object -First 1
            $contact = $framework.Contacts.CreateContact($fullName, $(if ($company) { $company.ID } else { [Guid]::Empty }))
            $values = @(
                @((Get-Field $contactFields '*Company*' 'Character'), $companyName),
                @((Get-Field $contactFields '*mail*' 'Character'), (Get-Text $form.emailAddress)),
                @(($contactFields | Where-Object { "$($_.ACTFieldType)" -eq 'PhoneNumber' -and $_.Name -notlike '*Mobil*' } | Select-Object -First 1), (Get-Text $form.businessPhone)),
                @((Get-Field $contactFields '*Mobil*' 'PhoneNumber'), (Get-Text $form.mobilePhone)))
            foreach ($pair in $values) {
                if (-not $pair[0] -or -not $pair[1]) { continue }
                $value = if ("$($pair[0].ACTFieldType)" -eq 'PhoneNumber') { New-Object Act.Framework.Phones.PhoneNumber($pair[1], 0) } else { $pair[1] }
                $pair[0].SetValue($contact, $value)
            }
            $framework.Contacts.Update($contact)
            $response.metadata.actContactId = $contact.ID.ToString('D')
            $response.message = "ACT!-Kontakt $fullName wurde angelegt."
        }
        default { throw "Unbekannte ACT!-Bridge-Aktion '$($request.action)'." }
    }

    $response.success = $true
}
catch {
    $response.success = $false
    $response.message = 'ACT! PowerShell-Bridge: ' + $_.Exception.GetBaseException().Message
}

$json = ConvertTo-Json -InputObject $response -Depth 6 -Compress
$bytes = (New-Object System.Text.UTF8Encoding $false).GetBytes($json)
$stdout = [Console]::OpenStandardOutput()
$stdout.Write($bytes, 0, $bytes.Length)
$stdout.Flush()
