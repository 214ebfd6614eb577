/*
 * Checks the Result, Contact.DisplayName and ApiResponse helpers on their own, with no I/O and no
 * shared state.
 */
using LormeVio.Contracts.Common;
using LormeVio.Domain.Common;
using LormeVio.Domain.Models;
using Xunit;

namespace LormeVio.Tests;

public class DomainAndContractsTests
{
    [Fact]
    public void Result_failure_carries_the_error_and_has_no_value()
    {
        // A success may carry a null value.
        var ok = Result.Success<string?>(null);
        var failed = Result<Contact>.Failure(Error.NotFound("Kontakt fehlt", "contactId"));

        Assert.True(ok.IsSuccess);
        Assert.Null(ok.Value);
        Assert.True(failed.IsFailure);
        Assert.Equal("not_found", failed.Error!.Code);
        // Reading Value of a failure throws instead of returning a default.
        Assert.Throws<InvalidOperationException>(() => failed.Value);
    }

    [Fact]
    public void Contact_display_name_joins_only_non_blank_parts()
    {
        // A whitespace-only last name is left out, so no trailing space remains.
        Assert.Equal("Ada", new Contact { FirstName = "Ada", LastName = " " }.DisplayName);
        Assert.Equal(string.Empty, new Contact().DisplayName);
    }

    [Fact]
    public void Api_response_fail_always_sets_the_error()
    {
        var response = ApiResponse<int>.Fail("validation_error", "Ungültig", "phone");

        Assert.False(response.Success);
        // Fail leaves Data at its default, here 0 for int.
        Assert.Equal(default, response.Data);
        Assert.Equal("phone", response.Error!.Target);
        Assert.Null(ApiResponse.Ok().Error);
    }
}
