<?xml version="1.0" encoding="utf-8"?>
<!-- Turns a data model (a dataModel of tables, their columns and primary key) into business
     objects: one per table, with the fields that the data controller will have.
     Lists in the parameters are names separated by commas, semicolons or spaces, each a column
     name or "table.column"; CustomLabels is "column=Label;...". LabelFormatExpression, when
     given, is the label with {0} standing for the column's label. The discovery of related
     tables (DiscoveryDepth, FieldMap) finds none in a model without foreign keys. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" indent="yes"/>
  <xsl:param name="AllowBlobSupport" select="'false'"/>
  <xsl:param name="DiscoveryDepth" select="'3'"/>
  <xsl:param name="LabelFormatExpression" select="''"/>
  <xsl:param name="FieldsToIgnore" select="''"/>
  <xsl:param name="FieldsToHide" select="''"/>
  <xsl:param name="CustomLabels" select="''"/>
  <xsl:param name="FieldMap" select="''"/>
  <xsl:param name="MaxNumberOfDataFieldsInGridView" select="1000"/>
  <xsl:param name="DetectUnderscoreSeparatedSchema" select="'false'"/>
  <xsl:param name="AllowBlobUploadOnInsert" select="'false'"/>

  <xsl:variable name="Types" select="' String Boolean Byte Int16 Int32 Int64 Decimal Double Single DateTime DateTimeOffset TimeSpan Guid Byte[] Object '"/>

  <xsl:template match="/dataModel">
    <businessObjects>
      <xsl:apply-templates select="table"/>
    </businessObjects>
  </xsl:template>

  <xsl:template match="table">
    <businessObject name="{@name}" schema="{@schema}" quote="{/dataModel/@quote}" gridFields="{$MaxNumberOfDataFieldsInGridView}">
      <xsl:attribute name="label">
        <xsl:call-template name="Label">
          <xsl:with-param name="name" select="@name"/>
        </xsl:call-template>
      </xsl:attribute>
      <xsl:for-each select="columns/column[not(@dataType = 'Byte[]' and @onDemand = 'true' and $AllowBlobSupport != 'true')]">
        <xsl:variable name="ignored">
          <xsl:call-template name="Listed">
            <xsl:with-param name="list" select="$FieldsToIgnore"/>
          </xsl:call-template>
        </xsl:variable>
        <xsl:if test="$ignored = 'false'">
          <xsl:apply-templates select="."/>
        </xsl:if>
      </xsl:for-each>
    </businessObject>
  </xsl:template>

  <xsl:template match="column">
    <xsl:variable name="hidden">
      <xsl:call-template name="Listed">
        <xsl:with-param name="list" select="$FieldsToHide"/>
      </xsl:call-template>
    </xsl:variable>
    <xsl:variable name="custom" select="substring-before(substring-after(concat(';', $CustomLabels, ';'), concat(';', @name, '=')), ';')"/>
    <field name="{@name}">
      <xsl:attribute name="type">
        <xsl:choose>
          <xsl:when test="contains($Types, concat(' ', @dataType, ' '))">
            <xsl:value-of select="@dataType"/>
          </xsl:when>
          <xsl:otherwise>String</xsl:otherwise>
        </xsl:choose>
      </xsl:attribute>
      <xsl:if test="@dataType = 'String' and @length &gt; 0">
        <xsl:attribute name="length">
          <xsl:value-of select="@length"/>
        </xsl:attribute>
      </xsl:if>
      <xsl:if test="@allowNulls = 'false'">
        <xsl:attribute name="allowNulls">false</xsl:attribute>
      </xsl:if>
      <xsl:if test="../../primaryKey/primaryKeyColumn/@columnName = current()/@name">
        <xsl:attribute name="isPrimaryKey">true</xsl:attribute>
      </xsl:if>
      <xsl:if test="@readOnly = 'true'">
        <xsl:attribute name="readOnly">true</xsl:attribute>
      </xsl:if>
      <xsl:if test="@onDemand = 'true'">
        <xsl:attribute name="onDemand">true</xsl:attribute>
        <xsl:if test="$AllowBlobUploadOnInsert != 'true'">
          <xsl:attribute name="create">false</xsl:attribute>
        </xsl:if>
      </xsl:if>
      <xsl:attribute name="label">
        <xsl:choose>
          <xsl:when test="$custom != ''">
            <xsl:value-of select="$custom"/>
          </xsl:when>
          <xsl:otherwise>
            <xsl:call-template name="Label">
              <xsl:with-param name="name" select="@name"/>
            </xsl:call-template>
          </xsl:otherwise>
        </xsl:choose>
      </xsl:attribute>
      <xsl:if test="$hidden = 'true'">
        <xsl:attribute name="hidden">true</xsl:attribute>
      </xsl:if>
    </field>
  </xsl:template>

  <!-- "true" when the list names the current column, alone or after its table's name. -->
  <xsl:template name="Listed">
    <xsl:param name="list"/>
    <xsl:variable name="items" select="concat(',', translate($list, '; &#9;&#10;&#13;', ',,,,,'), ',')"/>
    <xsl:value-of select="contains($items, concat(',', @name, ',')) or contains($items, concat(',', ../../@name, '.', @name, ','))"/>
  </xsl:template>

  <xsl:template name="Label">
    <xsl:param name="name"/>
    <xsl:variable name="label">
      <xsl:choose>
        <xsl:when test="$DetectUnderscoreSeparatedSchema = 'true'">
          <xsl:value-of select="normalize-space(translate($name, '_', ' '))"/>
        </xsl:when>
        <xsl:otherwise>
          <xsl:value-of select="$name"/>
        </xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <xsl:choose>
      <xsl:when test="contains($LabelFormatExpression, '{0}')">
        <xsl:value-of select="concat(substring-before($LabelFormatExpression, '{0}'), $label, substring-after($LabelFormatExpression, '{0}'))"/>
      </xsl:when>
      <xsl:otherwise>
        <xsl:value-of select="$label"/>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
