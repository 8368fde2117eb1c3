namespace BrireTo.SelmeVex.VelmeRa.Legacy {
}
