// Stands in for DevExpress Blazor (no package registry serves it).
namespace DevExpress.Blazor;

/// <summary>Bootstrap colour of a <see cref="DxButton"/>.</summary>
public enum ButtonRenderStyle { Primary, Secondary, Info, Success, Warning, Danger, Dark }

/// <summary>Filled (Contained) or outlined button.</summary>
public enum ButtonRenderStyleMode { Contained, Outline }

/// <summary>Control size: btn-sm, default or btn-lg.</summary>
public enum SizeMode { Small, Medium, Large }

/// <summary>Horizontal placement of a <see cref="DxPopup"/>.</summary>
public enum HorizontalAlignment { Center }

/// <summary>Vertical placement of a <see cref="DxPopup"/>.</summary>
public enum VerticalAlignment { Top, Center }
