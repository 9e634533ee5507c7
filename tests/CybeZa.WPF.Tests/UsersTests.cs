/*
 * Tests user and permission rules on a fresh, unseeded database per test: the default admin,
 * adding users and validating input, grants seen through Session, catalogue coverage, role
 * templates, the licence limit, protecting the last manager, and discount caps. UserService and
 * PermissionService share one connection string, so each sees the other's writes. Tests that set
 * Session reset it in finally.
 */
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Auth;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.Tests;

public class UsersTests
{
    /// <summary>
    /// Creates an empty database with the schema but no seed data, and binds both services to the
    /// same connection string.
    /// </summary>
    private static (UserService Users, PermissionService Perms) NewDb()
    {
        var cs = TestDb.CreateEmpty();
        DbInitializer.Initialize(cs, seedIfEmpty: false, repairOrphans: false);
        return (new UserService(() => new EczaDbContext(cs)), new PermissionService(() => new EczaDbContext(cs)));
    }

    /// <summary>
    /// GetAll(true) still finds a deactivated user, as the licence test shows, while GetAll() lists
    /// only active ones; Single throws if the name is missing or repeated.
    /// </summary>
    private static UserRow Row(UserService users, string name) => users.GetAll(true).Single(u => u.Name == name);

    [Fact]
    public void FreshDatabaseGetsTheDefaultAdminWhoseLoginWorks()
    {
        var (users, _) = NewDb();
        users.EnsureDefaultAdmin();
        // Calling it twice must leave exactly one admin.
        users.EnsureDefaultAdmin();

        var admin = Assert.Single(users.GetAll(true));
        Assert.Equal((UserService.DefaultAdminName, UserService.Patron, true), (admin.Name, admin.Role, admin.IsActive));
        Assert.True(users.VerifyPassword(admin.Id, "sytato"));
        Assert.False(users.VerifyPassword(admin.Id, "yanlis"));
        Assert.True(users.IsDefaultAdminPasswordUnchanged());

        // Changing the admin's password ends the "default password unchanged" state.
        users.ChangePin(admin.Id, "yeni-sifre");
        Assert.True(users.VerifyPassword(admin.Id, "yeni-sifre"));
        Assert.False(users.IsDefaultAdminPasswordUnchanged());
        // A three-character value is refused here and at the Add call below, while four characters
        // are accepted.
        Assert.Throws<InvalidOperationException>(() => users.ChangePin(admin.Id, "123"));
    }

    [Fact]
    public void AddedUserLogsInAndBadInputIsRefused()
    {
        var (users, _) = NewDb();
        var id = users.Add("Ayşe", "1234", UserService.Tezgahtar);
        Assert.True(users.VerifyPin(id, "1234"));
        Assert.False(users.VerifyPin(id, "4321"));

        // Giriş adı büyük/küçük harf ayırmaz: "AYŞE" de aynı kullanıcıdır.
        Assert.Equal("Bu isimde bir kullanıcı zaten var.",
            Assert.Throws<InvalidOperationException>(() => users.Add("AYŞE", "5678", UserService.Tezgahtar)).Message);
        Assert.Throws<InvalidOperationException>(() => users.Add("Can", "123", UserService.Tezgahtar));
        // This role string is refused even with a valid name and PIN.
        Assert.Throws<InvalidOperationException>(() => users.Add("Can", "1234", "patron"));
        // Only Ayşe exists, so none of the refused calls left a partial row behind.
        Assert.Single(users.GetAll(true));
    }

    [Fact]
    public void GrantedCodeIsSeenBySessionAndRevokedCodeIsNot()
    {
        var (users, perms) = NewDb();
        users.EnsureDefaultAdmin();
        var id = users.Add("Ayşe", "1234", UserService.Tezgahtar);
        var code = PermissionCatalog.ManageSettings;
        try
        {
            Session.CurrentUser = Row(users, "Ayşe");
            // Session.Permissions is a snapshot loaded from the database, so it is reloaded after
            // each Grant and Revoke before Session can see the change.
            Session.Permissions = perms.Load(id);
            Assert.False(Session.HasPermission(code));
            Assert.False(Session.IsPatron);

            perms.Grant(id, code, "test");
            Session.Permissions = perms.Load(id);
            Assert.True(Session.HasPermission(code));
            // The row's CanManageSettings flag follows the granted code.
            Assert.True(Row(users, "Ayşe").CanManageSettings);

            perms.Revoke(id, code, "test");
            Session.Permissions = perms.Load(id);
            Assert.False(Session.HasPermission(code));
        }
        finally { Session.Reset(); }

        // An unknown code is refused with ArgumentException. This check sits outside the try
        // because it does not use Session.
        Assert.Throws<ArgumentException>(() => perms.Grant(id, "yok.boyle_kod", "test"));
    }

    [Fact]
    public void EveryCodeTheProgramChecksIsInTheCatalog()
    {
        var codes = PermissionCatalog.All.Select(d => d.Code).ToHashSet();
        string[] checkedCodes =
        {
            Tm.PC_PriceOverride(), Tm.PC_Discount(), Tm.PC_DeleteRecords(), Tm.PC_ViewReports(), Tm.PC_ManageSettings(),
            Tm.PC_ManageUsers(), Tm.PC_Refund(), Tm.PC_MalIade_Gonder(), Tm.PC_Periyodik_Iade(), Tm.PC_Satis_Islemi_LOAD(),
            Tm.PC_Hareket_Gonder(), Tm.PC_Kasa_Acikla(), Tm.PC_SaleKarma(), Tm.PC_Iade_Kasa_Load(), Tm.PC_Odeme_Kapama(),
            Tm.PC_Satis_Monitor_LOAD(), "ekran.on_muhasebe", "ekran.isletme", "eylem.tahsilat_duzelt", "eylem.devir_bakiye",
            "eylem.toplu_urun_duzenle", "eylem.urun_birlestir", "alan.karlilik", "alan.maliyet",
        };
        // The test fails on the first hard-coded code that the catalogue lacks.
        Assert.DoesNotContain(checkedCodes, c => !codes.Contains(c));
    }

    [Fact]
    public void PatronTemplateGrantsEverythingAndTezgahtarOnlyTheBaseCodes()
    {
        var (users, perms) = NewDb();
        users.EnsureDefaultAdmin();
        var id = users.Add("Ayşe", "1234", UserService.Tezgahtar);
        // Load returns an entry for each code, with false for codes not granted, so indexing a
        // missing grant does not throw.
        var counter = perms.Load(id);
        Assert.True(counter["scr.operations"]);
        Assert.False(counter[PermissionCatalog.ManageUsers]);
        Assert.False(counter["alan.karlilik"]);

        // Switching to Patron grants every catalogue code, as the next assertion checks code by
        // code.
        users.SetRole(id, UserService.Patron);
        var boss = perms.Load(id);
        Assert.All(PermissionCatalog.All, d => Assert.True(boss[d.Code], d.Code));
        var row = Row(users, "Ayşe");
        Assert.True(row.CanManageUsers && row.CanViewReports && row.CanRefund);
        try
        {
            Session.CurrentUser = row;
            Assert.True(Session.IsPatron);
        }
        finally { Session.Reset(); }

        perms.ApplyRoleTemplate(id, UserService.Tezgahtar, "test");
        // Reapplying the counter template restores exactly the original map; the entries are
        // sorted by key so dictionary order does not matter.
        Assert.Equal(counter.OrderBy(p => p.Key), perms.Load(id).OrderBy(p => p.Key));
    }

    [Fact]
    public void LicenceLimitRefusesActivatingOneUserPastIt()
    {
        var (users, _) = NewDb();
        users.EnsureDefaultAdmin();
        var id = users.Add("Ayşe", "1234", UserService.Tezgahtar);
        users.SetActive(id, false);
        Assert.False(Row(users, "Ayşe").IsActive);

        // Reactivating past the limit throws a message containing "lisans" and leaves the user
        // inactive, so only the admin remains among the active users.
        var ex = Assert.Throws<InvalidOperationException>(() => users.SetActive(id, true));
        Assert.Contains("lisans", ex.Message);
        Assert.False(Row(users, "Ayşe").IsActive);
        Assert.Single(users.GetAll());
    }

    [Fact]
    public void LastActiveManagerCannotBeDemotedOrDeactivated()
    {
        var (users, perms) = NewDb();
        users.EnsureDefaultAdmin();
        var admin = Row(users, UserService.DefaultAdminName).Id;

        // While the admin is the only active manager, demoting, deactivating or revoking user
        // management are all refused.
        Assert.Throws<InvalidOperationException>(() => users.SetRole(admin, UserService.Tezgahtar));
        Assert.Throws<InvalidOperationException>(() => users.SetActive(admin, false));
        Assert.Throws<InvalidOperationException>(() => perms.Revoke(admin, PermissionCatalog.ManageUsers, "test"));
        Assert.True(perms.IsLastActiveManager(admin));

        // A second Patron lifts the protection from the admin; once the admin is demoted, the new
        // user becomes the last manager.
        var second = users.Add("Mehmet", "1234", UserService.Patron);
        Assert.False(perms.IsLastActiveManager(admin));
        users.SetRole(admin, UserService.Tezgahtar);
        Assert.Equal(UserService.Tezgahtar, Row(users, UserService.DefaultAdminName).Role);
        Assert.True(perms.IsLastActiveManager(second));
    }

    [Fact]
    public void DiscountCapIsStoredCheckedAndRangeGuarded()
    {
        var (users, perms) = NewDb();
        var id = users.Add("Ayşe", "1234", UserService.Tezgahtar);
        users.SetDiscountLimits(id, 10, 50);
        Assert.Equal((10d, 50d), users.GetDiscountLimits(id));

        var row = Row(users, "Ayşe");
        // With limits 10 and 50: 40 on a 1000 total passes (4 percent, under 50); 60 fails the 50
        // amount cap; 30 on a 200 total is 15 percent and fails the rate check.
        Assert.True(perms.CheckDiscountLimit(row, 40m, 1000m).ok);
        Assert.Contains("maksimum 50", perms.CheckDiscountLimit(row, 60m, 1000m).hata);
        Assert.Contains("oranı", perms.CheckDiscountLimit(row, 30m, 200m).hata);

        // Both calls are refused, 150 as the first limit and -1 as the second, and the stored
        // limits stay at 10 and 50.
        Assert.Throws<InvalidOperationException>(() => users.SetDiscountLimits(id, 150, null));
        Assert.Throws<InvalidOperationException>(() => users.SetDiscountLimits(id, null, -1));
        Assert.Equal((10d, 50d), users.GetDiscountLimits(id));
    }
}
