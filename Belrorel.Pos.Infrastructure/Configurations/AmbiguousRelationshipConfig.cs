/*
 * Sets up relationships that EF Core cannot work out by convention. Entities with two Employee
 * navigations get each one tied to its own foreign key, and two join entities get composite keys.
 * Every Employee link uses WithMany() with no argument, so Employee carries no inverse collection.
 * Every link also uses DeleteBehavior.Restrict, so an employee that any of these rows still
 * references cannot be deleted. CustomerTag is keyed by (CustomerId, TagId) and TaxClassRate by
 * (TaxClassId, TaxRateId), so each pair can appear only once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Belrorel.Pos.Domain.Audit;
using Belrorel.Pos.Domain.Customers;
using Belrorel.Pos.Domain.Identity;
using Belrorel.Pos.Domain.Refunds;
using Belrorel.Pos.Domain.Sales;
using Belrorel.Pos.Domain.Shifts;
using Belrorel.Pos.Domain.Tax;

namespace Belrorel.Pos.Infrastructure.Configurations;

public static class AmbiguousRelationshipConfig
{
    /// <summary>
    /// Takes a ModelBuilder, so it runs from OnModelCreating, where the model is being built.
    /// </summary>
    public static void Apply(ModelBuilder modelBuilder)
    {
        // Disambiguate multiple relationships to Employee on Refund
        modelBuilder.Entity<Refund>(b =>
        {
            // With two navigations to Employee, EF cannot tell by itself whether a navigation
            // pairs with EmployeeId or with ApprovedByEmployeeId, so each pairing is spelled out.
            b.HasOne(r => r.Employee)
             .WithMany()
             .HasForeignKey(r => r.EmployeeId)
             .OnDelete(DeleteBehavior.Restrict);

            b.HasOne(r => r.ApprovedBy)
             .WithMany()
             .HasForeignKey(r => r.ApprovedByEmployeeId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        // Disambiguate multiple relationships to Employee on Shift
        modelBuilder.Entity<Shift>(b =>
        {
            // HasForeignKey without IsRequired leaves it to each key property's own nullability
            // whether a shift may lack an opener or a closer.
            b.HasOne(s => s.OpenedBy)
             .WithMany()
             .HasForeignKey(s => s.OpenedByEmployeeId)
             .OnDelete(DeleteBehavior.Restrict);

            b.HasOne(s => s.ClosedBy)
             .WithMany()
             .HasForeignKey(s => s.ClosedByEmployeeId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        // Disambiguate multiple relationships to Employee on TransactionAdjustment
        modelBuilder.Entity<TransactionAdjustment>(b =>
        {
            b.HasOne(a => a.RecordedBy)
             .WithMany()
             .HasForeignKey(a => a.RecordedByEmployeeId)
             .OnDelete(DeleteBehavior.Restrict);

            b.HasOne(a => a.ApprovedBy)
             .WithMany()
             .HasForeignKey(a => a.ApprovedByEmployeeId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        // Disambiguate TransactionDiscount Employee relationship
        modelBuilder.Entity<TransactionDiscount>(b =>
        {
            b.HasOne(d => d.ApprovedBy)
             .WithMany()
             .HasForeignKey(d => d.ApprovedByEmployeeId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        // Disambiguate TransactionLineDiscount Employee relationship
        modelBuilder.Entity<TransactionLineDiscount>(b =>
        {
            b.HasOne(d => d.ApprovedBy)
             .WithMany()
             .HasForeignKey(d => d.ApprovedByEmployeeId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        // Disambiguate AuditLog Employee relationship
        modelBuilder.Entity<AuditLog>(b =>
        {
            // Actor and Approver map to separate columns, and nothing here stops one employee from
            // filling both roles on the same audit row.
            b.HasOne(a => a.Actor)
             .WithMany()
             .HasForeignKey(a => a.ActorEmployeeId)
             .OnDelete(DeleteBehavior.Restrict);

            b.HasOne(a => a.Approver)
             .WithMany()
             .HasForeignKey(a => a.ApproverEmployeeId)
             .OnDelete(DeleteBehavior.Restrict);
        });

        // Fix CustomerTag (composite key)
        modelBuilder.Entity<CustomerTag>()
            .HasKey(ct => new { ct.CustomerId, ct.TagId });

        // Fix TaxRate under TaxClass (composite key)
        modelBuilder.Entity<TaxClassRate>()
            .HasKey(tcr => new { tcr.TaxClassId, tcr.TaxRateId });
    }
}
