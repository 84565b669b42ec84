using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ElroVio.ViewModels;

/// <summary>Değişikliklerini PropertyChanged ile bildiren satır ve kartların ortak temeli.</summary>
public abstract class GozlenebilirNesne : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Tabloda tik kutusu olan satırların ortak temeli: IsSelected yalnızca gerçekten değişince
/// PropertyChanged verir, böylece "tümünü seç" ve satır tıklaması bağlı kutuları günceller.
/// </summary>
public abstract class SecilebilirSatir : GozlenebilirNesne
{
    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } }
    }
}
