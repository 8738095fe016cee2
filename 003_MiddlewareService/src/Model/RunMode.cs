/*
 * Declares the three-valued RunMode enum. With no explicit values, VENTURE is 0, SECOND_SCREEN 1
 * and UNKNOWN 2, so default(RunMode) is VENTURE, not UNKNOWN.
 */
using CsvHelper;
using CsvHelper.Configuration.Attributes;
using DeviceService;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;
using MiddlewareService.Extensions;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using Product = Venture2020.Database.Product;
using NLog;

namespace MiddlewareService.Model
{
    public enum RunMode
    {
        VENTURE,
        SECOND_SCREEN,
        UNKNOWN
    }
}
