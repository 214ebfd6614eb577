using LormeVio.Domain.Common;
using LormeVio.Domain.Enums;
using LormeVio.Domain.Models;
using LormeVio.Domain.ValueObjects;

// Example: a contact from the domain model, and a lookup that fails through Result instead of throwing.
var contact = new Contact
{
    ExternalId = "42",
    ExternalSystem = ExternalSystemType.Act,
    FirstName = "Ada",
    LastName = "Lovelace",
    PhoneNumbers = [new PhoneNumber("+49 30 1234567", "Büro")]
};

Result<Contact> Find(string externalId) => externalId == contact.ExternalId
    ? Result<Contact>.Success(contact)
    : Result<Contact>.Failure(Error.NotFound($"Kein Kontakt mit der Id {externalId}.", nameof(externalId)));

foreach (var id in new[] { "42", "7" })
{
    var result = Find(id);
    Console.WriteLine(result.IsSuccess
        ? $"{id}: {result.Value.DisplayName} ({result.Value.PhoneNumbers.First().Value})"
        : $"{id}: {result.Error!.Code} - {result.Error.Message}");
}
