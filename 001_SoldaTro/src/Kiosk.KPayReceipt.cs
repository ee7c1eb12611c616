/*
 * Turns a payment callback record into an ordered list of print instructions for one receipt, and
 * disposes the form's designer components. GetPrintData picks one of three layouts from the pay
 * method. It fills that layout only when the transaction type is 1, and every other combination
 * gives an empty list. Each layout reads the merchant names from StaffInfo.CurrentUser and
 * everything else from the callback data, and the list order is the order the items are meant to
 * print. The stubType argument changes only the copy-label line near the end.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using EFTECRCOMDLL;
using Model;
using Model.KPay;

namespace SoldaTro
{
    public partial class Kiosk : Form
    {
        /// <summary>
        /// Returns the print items for one receipt copy: call it with stubType 0 for the customer
        /// copy and again with any other value for the merchant copy. The item kinds used are TEXT
        /// (one aligned line), FEED (blank lines), BAR_CODE and LR_TEXT (a label on the left and a
        /// value on the right of one row). The list is empty when payMethod matches none of the
        /// three groups or when transactionType is not 1.
        /// </summary>
        private List<PrintItem> GetPrintData(CallBackData data, int stubType = 0)
        {
            // A new list is built on each call and handed to the caller, so the customer and
            // merchant copies share no list.
            List<PrintItem> list = new List<PrintItem>();
            // First group: five pay methods that share one layout, with a payment id and a
            // disclaimer footer but no card details or signature lines.
            if (data.payMethod == (int)KPayPayMethod.WeChatPay || data.payMethod == (int)KPayPayMethod.Alipay || data.payMethod == (int)KPayPayMethod.ChinaUnionPayCloud || data.payMethod == (int)KPayPayMethod.PayMegift || data.payMethod == (int)KPayPayMethod.FPS)
            {
                // Only transaction type 1 produces items. Types 2 and 6 reach an empty block and
                // any other type matches nothing, so both return an empty list.
                if (data.transactionType == 1)
                {
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "KPay", textSize = "L" });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 1 });
                    // The merchant names come from the signed-in staff record, not from the
                    // callback, so StaffInfo.CurrentUser must be set before a receipt is built.
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = StaffInfo.CurrentUser.KPayMerchantChiName, textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = StaffInfo.CurrentUser.KPayMerchantEnName, textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------------------------------------------------------", textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = "HONG KONG TELRIRIX E-SERVICES LIMITED", textSize = "M" });
                    // String concatenation turns a null merchant number into just "MID:".
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = "MID:" + data.kpayMerchantNo, textSize = "M" });
                    // The terminal id is the first eight characters of kpayOutTradeNo. A shorter
                    // value throws ArgumentOutOfRangeException and a null one throws
                    // NullReferenceException, so the whole call fails and no partial list is
                    // returned.
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = "TID:" + data.kpayOutTradeNo.Substring(0, 8), textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------------------------------------------------------", textSize = "M" });

                    // The default case applies only if a payMethod gets past the outer condition
                    // without matching one of the five cases; with the current condition every
                    // value has its own case.
                    string payMethodName = "";
                    switch (data.payMethod)
                    {
                        case (int)KPayPayMethod.WeChatPay:
                            payMethodName = "微信支付 收款";
                            break;
                        case (int)KPayPayMethod.Alipay:
                            payMethodName = "支付寶 收款";
                            break;
                        case (int)KPayPayMethod.ChinaUnionPayCloud:
                            payMethodName = "銀聯雲閃付 收款";
                            break;
                        case (int)KPayPayMethod.PayMegift:
                            payMethodName = "Payme 收款";
                            break;
                        case (int)KPayPayMethod.FPS:
                            payMethodName = "FPS 收款";
                            break;
                        default:
                            payMethodName = "收款";
                            break;
                    }
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = payMethodName, textSize = "L" });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 1 });

                    // The barcode encodes the full trade number, not the eight-character prefix
                    // used for the TID line.
                    list.Add(new PrintItem { printType = "BAR_CODE", barcodeContent = data.kpayOutTradeNo, barcodeHeight = 80 });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 1 });

                    // The payment id is printed as a label line followed by a separate
                    // right-aligned line, so the id gets a row of its own instead of sharing one
                    // with its label.
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = "PAYMENT ID:", textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "RIGHT", textContent = data.paymentId, textSize = "M" });

                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "TXN NO:", rightTextContent = data.transactionNo, textSize = "M" });
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Batch:" + data.batchNo, rightTextContent = "Trace:" + data.traceNo, textSize = "M" });
                    // commitTime is epoch milliseconds. FromUnixTimeMilliseconds gives a zero
                    // offset, so .LocalDateTime turns it into the kiosk's local time.
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Txn time:", rightTextContent = DateTimeOffset.FromUnixTimeMilliseconds(data.commitTime).LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss"), textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------------------------------------------------------", textSize = "M" });

                    // payAmount is a string of cents that may carry leading zeros. For example,
                    // "000000001250" trims to "1250", which gives 1250, formats as "12.50" and
                    // becomes 12.50m. A string made only of zeros trims to "", which is padded back
                    // to "0". A value above int.MaxValue throws OverflowException.
                    var amt = Convert.ToInt32(data.payAmount.TrimStart('0').PadLeft(1, '0'));
                    // Splitting amt into whole and cent parts yields a string with exactly two
                    // decimals, so the parsed decimal keeps a scale of 2 and ToString prints
                    // "12.50" rather than "12.5". For example, 1200 cents gives "12.00" and 5
                    // gives "0.05", and Math.Round to two places leaves such a value unchanged.
                    decimal realAmount = Math.Round(Convert.ToDecimal(
                        string.Format("{0}.{1:00}", amt / 100, amt % 100)), 2
                    );
                    // The total row always labels the amount as HKD, since payAmount carries no
                    // currency of its own here.
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "TOTAL 總額", rightTextContent = "HKD " + realAmount.ToString(), textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------------------------------------------------------", textSize = "M" });
                    // The disclaimer text is printed as the callback gives it, in the small size.
                    // This layout has no signature lines.
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = data.receiptDisclaimersEN, textSize = "S" });

                    // Any stubType other than 0, including a negative value, selects the merchant
                    // label.
                    if (stubType == 0)
                    {
                        list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------Customer Copy 持卡人存根------", textSize = "M" });
                    }
                    else
                    {
                        list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "-------Merchant Copy 商戶存根-------", textSize = "M" });
                    }

                    // The footer joins terminal type and app version with " - ", and a null part
                    // simply drops out of the concatenation.
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = data.terminalType + " - " + data.appVersion, textSize = "M" });
                    // Five feed lines end the receipt after the footer.
                    list.Add(new PrintItem { printType = "FEED", feedLine = 5 });
                }
                else if (data.transactionType == 2 || data.transactionType == 6)
                {
                }
            }
            else if (data.payMethod == (int)KPayPayMethod.Visa || data.payMethod == (int)KPayPayMethod.MasterCard || data.payMethod == (int)KPayPayMethod.ChinaUnionPayQuickPass || data.payMethod == (int)KPayPayMethod.AmericanExpress || data.payMethod == (int)KPayPayMethod.DinersCard || data.payMethod == (int)KPayPayMethod.JCB)
            {
                // Second group: six card schemes. Their layout adds the card number with its entry
                // code, chip data, reference, auth code and signature text, and again only
                // transaction type 1 prints anything.
                if (data.transactionType == 1)
                {
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "KPay", textSize = "L" });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 1 });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = StaffInfo.CurrentUser.KPayMerchantChiName, textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = StaffInfo.CurrentUser.KPayMerchantEnName, textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------------------------------------------------------", textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = "HONG KONG TELRIRIX E-SERVICES LIMITED", textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = "MID:" + data.kpayMerchantNo, textSize = "M" });
                    // Same eight-character prefix rule and the same exceptions as in the first
                    // group.
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = "TID:" + data.kpayOutTradeNo.Substring(0, 8), textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------------------------------------------------------", textSize = "M" });
                    string payMethodName="";
                    // There is no default case. The outer condition admits only these six values
                    // and each has a case, so payMethodName is always set before " 收款" is
                    // appended.
                    switch (data.payMethod)
                    {
                        case (int)KPayPayMethod.Visa:
                           payMethodName= "Visa";
                            break;
                        case (int)KPayPayMethod.MasterCard:
                            payMethodName = "Mastercard";
                            break;
                        case (int)KPayPayMethod.ChinaUnionPayQuickPass:
                            payMethodName = "中國銀聯";
                            break;
                        case (int)KPayPayMethod.AmericanExpress:
                            payMethodName = "American Express";
                            break;
                        case (int)KPayPayMethod.DinersCard:
                            payMethodName = "Diners Club";
                            break;
                        case (int)KPayPayMethod.JCB:
                            payMethodName = "JCB";
                            break;
                    }
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = payMethodName+" 收款", textSize = "L" });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 1 });

                    list.Add(new PrintItem { printType = "BAR_CODE", barcodeContent = data.kpayOutTradeNo, barcodeHeight = 80 });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 1 });

                    // cardNo is printed as given, with cardInputCode in brackets directly after it
                    // and no space between them.
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Card No:", rightTextContent = data.cardNo + "("+data.cardInputCode+")", textSize = "M" });
                    // The application label and AID rows appear only when an AID is present, so
                    // receipts without chip data skip both. aidLabel itself is not checked.
                    if (!string.IsNullOrEmpty(data.aid))
                    {
                        list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "APP label:", rightTextContent = data.aidLabel, textSize = "M" });
                        list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "AID:", rightTextContent = data.aid, textSize = "M" });
                    }
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Ref:", rightTextContent = data.refNo, textSize = "M" });
                    // The tc row is likewise printed only when the callback carries a non-empty
                    // tc.
                    if (!string.IsNullOrEmpty(data.tc))
                    {
                        list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "tc:", rightTextContent = data.tc, textSize = "M" });
                    }
                    // The expiry is the fixed text XX/XX, so no expiry value from the callback
                    // reaches the receipt, and only the auth code on this row varies.
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Expiry:XX/XX", rightTextContent = "ACode:" + data.authCode, textSize = "M" });
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Batch:" + data.batchNo, rightTextContent = "Trace:" + data.traceNo, textSize = "M" });
                    // Same conversion from epoch milliseconds to local time as in the first group.
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Txn time:", rightTextContent = DateTimeOffset.FromUnixTimeMilliseconds(data.commitTime).LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss"), textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------------------------------------------------------", textSize = "M" });
                    var amt = Convert.ToInt32(data.payAmount.TrimStart('0').PadLeft(1, '0'));
                    // Same cents-to-dollars conversion as in the first group, with the same
                    // exceptions for a null, non-numeric or oversized payAmount.
                    decimal realAmount = Math.Round(Convert.ToDecimal(
                        string.Format("{0}.{1:00}", amt / 100, amt % 100)), 2
                    );
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "TOTAL 總額", rightTextContent = "HKD " + realAmount.ToString(), textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------------------------------------------------------", textSize = "M" });
                    // Unlike the first group, card receipts print the no-signature text and then
                    // the signature confirmation text, with one feed line between them.
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = data.receiptNoSignatureEN, textSize = "M" });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 1 });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = data.receiptSignatureConfirmEN, textSize = "S" });
                    // The copy label is chosen from stubType exactly as in the first group.
                    if (stubType == 0)
                    {
                        list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------Customer Copy 持卡人存根------", textSize = "M" });
                    }
                    else
                    {
                        list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "-------Merchant Copy 商戶存根-------", textSize = "M" });
                    }
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = data.terminalType+" - "+data.appVersion, textSize = "M" });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 5 });
                }
            }
            else if (data.payMethod == (int)KPayPayMethod.Octopus)
            {
                // Third group: a single pay method whose layout shows stored-value card details
                // and the remaining value instead of card-scheme data. Only transaction type 1
                // prints anything.
                if (data.transactionType == 1)
                {
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "KPay", textSize = "L" });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 1 });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = StaffInfo.CurrentUser.KPayMerchantChiName, textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = StaffInfo.CurrentUser.KPayMerchantEnName, textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------------------------------------------------------", textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = "HONG KONG TELRIRIX E-SERVICES LIMITED", textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = "MID:" + data.kpayMerchantNo, textSize = "M" });
                    // Same eight-character TID prefix and the same exceptions as in the other
                    // layouts.
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = "TID:" + data.kpayOutTradeNo.Substring(0, 8), textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------------------------------------------------------", textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = "Octopus Payment", textSize = "L" });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 1 });

                    list.Add(new PrintItem { printType = "BAR_CODE", barcodeContent = data.kpayOutTradeNo, barcodeHeight = 80 });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 1 });

                    // cardNo, deviceID, transactionNo and oemRefNo are printed as given. In this
                    // layout transactionNo appears under the receipt number label.
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Octopus no:", rightTextContent = data.cardNo, textSize = "M" });
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Device ID:", rightTextContent = data.deviceID, textSize = "M" });
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Receipt no:", rightTextContent = data.transactionNo, textSize = "M" });
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Octopus Ref no:", rightTextContent = data.oemRefNo, textSize = "M" });
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Batch:" + data.batchNo, rightTextContent = "Trace:" + data.traceNo, textSize = "M" });
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Date/Time:", rightTextContent = DateTimeOffset.FromUnixTimeMilliseconds(data.commitTime).LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss"), textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------------------------------------------------------", textSize = "M" });
                    // Same cents-to-dollars conversion as the QR and card receipts.
                    int amt = Convert.ToInt32(data.payAmount.TrimStart('0').PadLeft(1, '0'));
                    decimal realAmount = Math.Round(Convert.ToDecimal(
                           string.Format("{0}.{1:00}", amt / 100, amt % 100)), 2
                       );
                    // The two-decimal amount built from payAmount is labelled as the amount
                    // deducted rather than as a total.
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Amount deducted", rightTextContent = "HKD " + realAmount.ToString(), textSize = "M" });
                    // balance is nullable. When it is null the row still prints its label with an
                    // empty value; otherwise it shows one decimal place, so 45.67 prints as "HKD
                    // 45.7" and 100 as "HKD 100.0".
                    list.Add(new PrintItem { printType = "LR_TEXT", leftTextContent = "Remaining Value", rightTextContent = data.balance == null ? "" : "HKD " + ((decimal)data.balance).ToString("0.0"), textSize = "M" });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------------------------------------------------------", textSize = "M" });
                    // Same pair of signature texts, with a feed line between them, as in the card
                    // layout.
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = data.receiptNoSignatureEN, textSize = "M" });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 1 });
                    list.Add(new PrintItem { printType = "TEXT", alignment = "LEFT", textContent = data.receiptSignatureConfirmEN, textSize = "S" });
                    // Copy label chosen from stubType, as in the other two layouts.
                    if (stubType == 0)
                    {
                        list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "------Customer Copy 持卡人存根------", textSize = "M" });
                    }
                    else
                    {
                        list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = "-------Merchant Copy 商戶存根-------", textSize = "M" });
                    }
                    // The footer and the final five feed lines match the other two layouts.
                    list.Add(new PrintItem { printType = "TEXT", alignment = "CENTER", textContent = data.terminalType + " - " + data.appVersion, textSize = "M" });
                    list.Add(new PrintItem { printType = "FEED", feedLine = 5 });
                }
            }
            // Every path ends here. A pay method outside all three groups, or a transaction type
            // other than 1, returns the empty list.
            return list;
        }

        /// <summary>
        /// Releases the designer's components container only when disposal comes from Dispose()
        /// (disposing true). The base class disposes the form's own resources on both paths.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is null when the form holds no designer container, and the check avoids a
            // NullReferenceException in that case.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // This call sits outside the if, so a call with disposing false still reaches the base
            // class.
            base.Dispose(disposing);
        }
    }
}
