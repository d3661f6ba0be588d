/*
 * Checks the no-ads purchase: the store first declines the order, and a purchase handed straight
 * to the Purchaser is saved in userData.xml, stops ads and survives a restart. Restoring purchases
 * is refused on this platform.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

public class StoreTests : PlayerTest
{
    [Fact]
    public void RemoveAdsIsDeclinedByTheStoreUntilAPurchaseArrives()
    {
        OpenMusicListOffline();
        Do("click ClickOnBackToMenuButton", "click ClickOnRemoveADsButton");
        Assert.Contains("purchase no-ads package", Screen());
        Do("click ClickButtonOnAccept");
        Assert.Contains("There is issue with your order. Please, try again later.", Screen());
        Assert.True(Game.CanShowAds());

        // The purchase is delivered by calling ProcessPurchase with a product carrying the no-ads
        // id.
        var product = new Product { definition = new ProductDefinition { id = Purchaser.kProductIDNonConsumable } };
        Object.FindObjectOfType<Purchaser>().ProcessPurchase(new PurchaseEventArgs(product));
        Assert.Contains("Thank you for your purchase!", Screen());
        Assert.Contains("noAdsPurchase=\"1\"", File.ReadAllText(GameFolder + "userData.xml"));
        Do("click ClickOnWarningAccept", "click ClickOnMusicListButton");
        PlaySelected();
        WaitForScreen("OnClickLevelFinishNext");
        // Nothing logged during a full level mentions AdManager.
        Assert.DoesNotContain("AdManager", log.ToString());

        // Restart keeps the data folder, so the saved purchase is read back.
        Restart();
        Do("click ClickOnRemoveADsButton");
        Assert.Contains("You already own no-ads package.", Screen());
    }

    [Fact]
    public void RestorePurchasesIsNotSupportedOnThisPlatform()
    {
        Boot();
        Do("click RestorePurchases");
        Assert.Contains("RestorePurchases FAIL. Not supported on this platform. Current = LinuxPlayer", log.ToString());
    }
}
