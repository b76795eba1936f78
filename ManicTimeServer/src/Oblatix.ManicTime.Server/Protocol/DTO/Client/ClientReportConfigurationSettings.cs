/*
 * Settings for a client report: an automatic flag, an optional start date and an optional day
 * count.
 */
namespace Oblatix.ManicTime.Server.Protocol.DTO.Client;

using System;

internal record ClientReportConfigurationSettings(
    bool IsAutomatic,
    DateOnly? StartDate,
    int? LastNDays);
