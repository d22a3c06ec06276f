using System;
using System.Collections.Generic;

namespace ZalteRio
{
    /// <summary>Where the guide explains a screen: the address of its page in the brand's guide
    /// (BrandPack.HelpBaseUrl, a setting), by app and screen, in the reader's language when the
    /// guide is written in it and in English otherwise.</summary>
    public static class ContextHelp
    {
        // The languages the guide is written in; every page exists in each.
        private static readonly string[] GuideLanguages = { "ar", "en" };

        // The desktop screens the guide has a page for: the form's class name and the page's name.
        private static readonly Dictionary<string, string> DesktopPages = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "MainForm", "selling" }, { "SettingsForm", "settings" }, { "ReportsForm", "reports" },
            { "InventoryForm", "inventory" }, { "ProductEditForm", "products" }, { "CategoriesForm", "categories" },
            { "BulkForm", "bulk-edit" }, { "ImportWizardForm", "import" }, { "LabelForm", "labels" },
            { "PromotionsForm", "promotions" }, { "LoyaltyForm", "loyalty" }, { "StampCardForm", "stamp-cards" },
            { "CreditForm", "credit" }, { "CreditBookForm", "credit-book" }, { "PartiesForm", "parties" },
            { "ExpensesForm", "expenses" }, { "PurchaseOrdersForm", "purchase-orders" }, { "ProcHomeForm", "procurement" },
            { "ReturnForm", "returns" }, { "TablesForm", "tables" }, { "KitchenForm", "kitchen" },
            { "KitchenManager", "kitchen" }, { "RecipeForm", "recipes" }, { "DeliveriesForm", "delivery" },
            { "PhoneOrderForm", "delivery" }, { "InstalmentsForm", "instalments" }, { "JobsForm", "jobs" },
            { "StaffForm", "staff" }, { "ClockForm", "time-clock" }, { "HrForm", "hr" }, { "TaxReportForm", "tax" },
            { "BackupForm", "backup" }, { "MigrateForm", "migrate" }, { "ActivationForm", "licence" },
            { "PrinterHelpForm", "printer" }, { "LabelCalibrationForm", "label-printer" }, { "WeighToolsForm", "weighing" },
            { "LotsForm", "lots" }, { "CardTerminalForm", "card-payments" }, { "StaticQrForm", "qr-payments" },
            { "PairForm", "cloud" }, { "LoginForm", "sign-in" }, { "FirstRunForm", "first-run" }
        };

        /// <summary>The page for this screen of this app ("desktop") in this language; "" when the
        /// guide has no page for it or no guide address is set.</summary>
        public static string ForScreen(string app, string screen, string locale)
        {
            string b = BrandPack.HelpBaseUrl.TrimEnd('/');
            if (b.Length == 0 || Fmt.IsBlank(screen)) return "";
            string page;
            if (app != "desktop" || !DesktopPages.TryGetValue(screen, out page)) return "";
            return b + "/" + GuideLanguage(locale) + "/" + app + "/" + page;
        }

        /// <summary>True when the guide is not written in this language, so its pages open in English.</summary>
        public static bool UsesEnglish(string locale)
        {
            return GuideLanguage(locale) == "en" && !Base(locale).Equals("en", StringComparison.OrdinalIgnoreCase);
        }

        private static string GuideLanguage(string locale)
        {
            string b = Base(locale).ToLowerInvariant();
            return Array.IndexOf(GuideLanguages, b) >= 0 ? b : "en";
        }

        // "ar-EG" → "ar".
        private static string Base(string locale)
        {
            string l = (locale ?? "").Trim();
            int dash = l.IndexOfAny(new[] { '-', '_' });
            return dash > 0 ? l.Substring(0, dash) : l;
        }
    }
}
