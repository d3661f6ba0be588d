// Stand-ins for the online services (not the real ones): Unity Analytics prints each event; the
// store answers unpaid, declining every purchase; the ad service (AdManager) prints the placement.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Analytics
{
    public static class Analytics
    {
        public static void CustomEvent(string customEventName) { CustomEvent(customEventName, new Dictionary<string, object>()); }

        /// <summary>
        /// This stub prints the event and its data, while Unity Analytics sends them to the
        /// service.
        /// </summary>
        public static void CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            Console.WriteLine("Analytics: " + customEventName + string.Concat(eventData.Select(kv => " " + kv.Key + "=" + kv.Value)));
        }
    }
}

namespace UnityEngine.Purchasing
{
    public enum ProductType { Consumable, NonConsumable, Subscription }
    public enum PurchaseProcessingResult { Complete, Pending }
    public enum PurchaseFailureReason { PurchasingUnavailable, PaymentDeclined, Unknown }
    public enum InitializationFailureReason { PurchasingUnavailable, NoProductsAvailable, AppNotKnown }

    public class ProductDefinition
    {
        public string id { get; internal set; }
        public string storeSpecificId { get; internal set; }
    }

    public class Product
    {
        public ProductDefinition definition { get; internal set; }
        public bool availableToPurchase { get; internal set; }
    }

    public class ProductCollection
    {
        internal List<Product> all = new List<Product>();
        public Product WithID(string id) { return all.FirstOrDefault(p => p.definition.id == id); }
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct { get; private set; }
        internal PurchaseEventArgs(Product purchasedProduct) { this.purchasedProduct = purchasedProduct; }
    }

    public interface IStoreExtension { }
    public interface IAppleExtensions : IStoreExtension { void RestoreTransactions(Action<bool> callback); }
    public interface IPurchasingModule { }

    public interface IExtensionProvider { T GetExtension<T>() where T : IStoreExtension; }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(Product product);
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product i, PurchaseFailureReason p);
    }

    public class StandardPurchasingModule : IPurchasingModule
    {
        public static StandardPurchasingModule Instance() { return new StandardPurchasingModule(); }
    }

    public class ConfigurationBuilder
    {
        internal List<Product> products = new List<Product>();

        /// <summary>
        /// The module is not used in this stub, while in Unity it supplies the store.
        /// </summary>
        public static ConfigurationBuilder Instance(IPurchasingModule first) { return new ConfigurationBuilder(); }

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            // Every product is marked available here, while in Unity the store decides that after
            // initializing.
            products.Add(new Product { definition = new ProductDefinition { id = id, storeSpecificId = id }, availableToPurchase = true });
            return this;
        }
    }

    /// <summary>The store of this machine: nobody can pay here, so every purchase is declined.</summary>
    class UnpaidStore : IStoreController, IExtensionProvider
    {
        internal IStoreListener listener;
        public ProductCollection products { get; } = new ProductCollection();
        /// <summary>
        /// This store fails the purchase at once, inside the call, while Unity's store answers
        /// later.
        /// </summary>
        public void InitiatePurchase(Product product) { listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined); }
        public T GetExtension<T>() where T : IStoreExtension { return default(T); }
    }

    public static class UnityPurchasing
    {
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            var store = new UnpaidStore { listener = listener };
            store.products.all.AddRange(builder.products);
            // Initialization succeeds at once, inside this call, while Unity calls back later and
            // may report a failure.
            listener.OnInitialized(store, store);
        }
    }
}

/// <summary>Stand-in for the ad service: prints the placement instead of showing an ad.</summary>
public static class AdManager
{
    public static void ShowAd(string placement) { System.Console.WriteLine("AdManager: showing ad '" + placement + "'"); }
}
