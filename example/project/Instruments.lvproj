<?xml version="1.0" encoding="utf-8"?>
<!-- A LabVIEW project in the stand-ins' format (stubs/LabVIEW/LVDistributionSupport.cs). -->
<Project>
  <Item Name="My Computer" Type="My Computer">
    <Item Name="VIs" Type="Folder">
      <Item Name="Configure Meter.vi" Type="VI" URL="VIs/Configure Meter.vi" />
    </Item>
  </Item>
</Project>
