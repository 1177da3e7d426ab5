/*
 * Upload result: how long the upload took and the product data returned for updated items, with
 * the list starting empty rather than null.
 */
using System.Collections.Generic;
using TORLENIX.QuariLia.ApiClient.Model.MEP;

namespace TORLENIX.QuariLia.Common.Model
{
  public class EntityUploadInformation
  {
    public double UploadTimeSeconds { get; set; }
    public List<ProductDataResponse> UpdatedProductData { get; set; } = new List<ProductDataResponse>();
  }
}
