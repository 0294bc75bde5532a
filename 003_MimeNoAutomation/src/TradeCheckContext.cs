using MimeNo.Models;

namespace MimeNo.Automation;

/// <summary>
/// Id güncelleme işleminde gerekli olan ortak parametreleri taşıyan bağlam sınıfı.
/// </summary>
/// <typeparam name="T">İşlem modeli tipi.</typeparam>
/// <param name="Existing">Hafızadaki mevcut işlemler.</param>
/// <param name="OriginalId">Benzersiz olup olmadığı kontrol edilecek Id.</param>
/// <param name="Run">Aktif çalışma modeli.</param>
public sealed record TradeCheckContext<T>(
    IEnumerable<T> Existing,
    string OriginalId,
    RunModel Run);
